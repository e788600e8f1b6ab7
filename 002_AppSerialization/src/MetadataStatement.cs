using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A statement run by the provider itself (on the sys_* tables, a procedure queried as a
	/// table): the query and the connection it runs on. It holds nothing to release.
	/// </summary>
	internal sealed class MetadataStatement : IDataStatement {
		private readonly ConnectionAdapter connection;
		private readonly SQLQuery query;

		public MetadataStatement(ConnectionAdapter connection, SQLQuery query) {
			this.connection = connection;
			this.query = query;
		}

		public SQLQuery GetQuery() {
			return query;
		}

		public void Close() {
		}
	}
}
