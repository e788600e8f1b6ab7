using System;
using EvdeFen.Sql;

namespace App.Serialization {
	internal sealed class CreateTableCommand : IDataCommand {
		public CreateTableCommand(IDataConnection connection, DataContext context, SqlCreateTableStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: CREATE TABLE");
		}
	}

	/// <summary>
	/// Takes any statement: CommandFactory passes a SqlDropStatement, CreateTableCommandFactory the
	/// statement it holds.
	/// </summary>
	internal sealed class DropTableCommand : IDataCommand {
		public DropTableCommand(IDataConnection connection, DataContext context, SqlStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: DROP TABLE");
		}
	}
}
