using System;
using App.Serialization;

namespace EvdeFen.Sql {
	/// <summary>
	/// A statement to run: the parsed statement, its command type, the ids of the query and of
	/// its batch, and per-query settings.
	/// </summary>
	internal class SQLQuery {
		private readonly SqlParser query;
		private readonly int commandType;
		private readonly string queryId;
		private readonly string batchId;
		private readonly NameTableMap<object, object> settings = new NameTableMap<object, object>();

		public SQLQuery(SqlParser query, int commandType) : this(query, commandType, null, null) {
		}

		public SQLQuery(SqlParser query, int commandType, string queryId, string batchId) {
			this.query = query;
			this.commandType = commandType;
			this.queryId = queryId;
			this.batchId = batchId;
		}

		public SqlParser GetQuery() {
			return query;
		}

		public int GetCommandType() {
			return commandType;
		}

		public string GetQueryId() {
			return queryId;
		}

		public string GetBatchId() {
			return batchId;
		}

		public NameTableMap<object, object> GetSettings() {
			return settings;
		}
	}
}
