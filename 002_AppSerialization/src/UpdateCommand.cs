using System;
using EvdeFen.Sql;

namespace App.Serialization {
	internal sealed class UpdateCommand : IDataCommand {
		public UpdateCommand(IDataConnection connection, DataContext context, SqlUpdateStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: UPDATE");
		}
	}

	internal sealed class UpdateSelectCommand : IDataCommand {
		public UpdateSelectCommand(IDataConnection connection, DataContext context, SqlUpdateStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: UPDATE with a SELECT");
		}
	}

	internal sealed class DeleteCommand : IDataCommand {
		public DeleteCommand(IDataConnection connection, DataContext context, SqlDeleteStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: DELETE");
		}
	}

	internal sealed class DeleteSelectCommand : IDataCommand {
		public DeleteSelectCommand(IDataConnection connection, DataContext context, SqlDeleteStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: DELETE with a SELECT");
		}
	}
}
