using System;
using EvdeFen.Sql;

namespace App.Serialization {
	internal sealed class InsertValuesCommand : IDataCommand {
		public InsertValuesCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: INSERT ... VALUES");
		}
	}

	internal sealed class InsertSelectCommand : IDataCommand {
		public InsertSelectCommand(IDataConnection connection, DataContext context, SqlStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: INSERT ... SELECT");
		}
	}

	/// <summary>
	/// INSERT into a table mapped by TableLookup.
	/// </summary>
	internal sealed class TableInsertCommand : IDataCommand {
		public TableInsertCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: INSERT into a table-lookup table");
		}
	}

	internal sealed class InsertSelectBasicCommand : IDataCommand {
		public InsertSelectBasicCommand(IDataConnection connection, DataContext context, SqlInsertStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: INSERT ... SELECT (basic)");
		}
	}

	/// <summary>
	/// CALL AddDocument(...).
	/// </summary>
	internal sealed class AddDocumentCommand : IDataCommand {
		public AddDocumentCommand(IDataConnection connection, DataContext context, SqlCallSPStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: AddDocument");
		}
	}
}
