using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Rewrites a parsed statement for the statement that runs it.
	/// </summary>
	internal static class QueryRewriter {
		public static SqlParser M(SqlParser parser, StatementBase statement) {
			throw new NotImplementedException("issue 11: rewriting a statement for DUAL");
		}
	}
}
