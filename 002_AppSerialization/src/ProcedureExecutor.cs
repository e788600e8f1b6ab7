using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Runs a CALL statement on a connection with its parameters bound.
	/// </summary>
	internal sealed class ProcedureExecutor {
		private ConnectionAdapter connection;
		private SqlParser query;
		private int executionMode;

		public ProcedureExecutor() {
		}

		public void SetConnection(ConnectionAdapter connection) {
			this.connection = connection;
		}

		public void SetQuery(SqlParser query) {
			this.query = query;
		}

		public void SetExecutionMode(int mode) {
			this.executionMode = mode;
		}

		public void Prepare() {
			throw new NotImplementedException("issue 11: preparing a procedure call");
		}

		public IResultSet ExecuteQuery(QueryParameterCollection parameters) {
			throw new NotImplementedException("issue 11: running a procedure call");
		}
	}
}
