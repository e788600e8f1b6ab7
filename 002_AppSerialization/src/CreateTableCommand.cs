using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>CREATE TABLE: the server's create command for the collection (its columns are not kept: documents have no schema).</summary>
	internal sealed class CreateTableCommand : IDataCommand {
		public CreateTableCommand(IDataConnection connection, DataContext context, SqlCreateTableStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			return Run(this, "create");
		}

		/// <summary>The command (create, drop) on the statement's collection; its error is raised.</summary>
		internal static IResultSet Run(IDataCommand command, string name) {
			BsonElement request = WireProtocol.Element(null, 3, null);
			request.AddChild(WireProtocol.Element(name, 2, command.Statement.GetTableName()));
			command.Context.RunCommand(command.DatabaseName, request);
			return new EmptyResultSet();
		}
	}

	/// <summary>
	/// Takes any statement: CommandFactory passes a SqlDropStatement, CreateTableCommandFactory the
	/// statement it holds. The server's drop command for the collection.
	/// </summary>
	internal sealed class DropTableCommand : IDataCommand {
		public DropTableCommand(IDataConnection connection, DataContext context, SqlStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			return CreateTableCommand.Run(this, "drop");
		}
	}
}
