using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Rewrites a cloned parse tree in place for the table's columns and the "collection" setting.
	/// </summary>
	internal sealed class QueryModifier {
		private readonly ColumnTable columns;
		private readonly string collection;
		public QueryModifier(ColumnTable columns, string collection) {
			this.columns = columns;
			this.collection = collection;
		}
		public void Modify(SqlParser parser) {
			throw new NotImplementedException("issue 8: rewrite the query for its collection");
		}
	}
}
