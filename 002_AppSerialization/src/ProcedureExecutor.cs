using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Runs a CALL statement on a connection with its parameters bound: the statement goes
	/// through the connection's data-access chain, the execution mode as its command type.
	/// </summary>
	internal sealed class ProcedureExecutor {
		private ConnectionAdapter connection;
		private SqlParser query;
		private int executionMode;
		private IDataStatement statement;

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
			statement = connection.GetDataAccess().CreateStatement(new SQLQuery(query, executionMode));
		}

		public IResultSet ExecuteQuery(QueryParameterCollection parameters) {
			return connection.GetDataAccess().ExecuteQuery(statement, parameters, 0);
		}
	}
}
