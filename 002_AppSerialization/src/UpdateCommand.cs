using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// UPDATE ... SET ... [WHERE]: the named fields of every matching document set to the values;
	/// LastResultInfo gives the number of documents matched.
	/// </summary>
	internal sealed class UpdateCommand : IDataCommand {
		public UpdateCommand(IDataConnection connection, DataContext context, SqlUpdateStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			return Writes.Update(this, Statement.GetTableName(), Writes.Filter(this), Set(this), true);
		}

		/// <summary>$set of the statement's columns to their values, at their paths.</summary>
		internal static BsonElement Set(IDataCommand command) {
			string[] names = Writes.Names(command.Statement.GetColumns());
			SqlValue[] values = Writes.Values(command);
			BsonElement set = WireProtocol.Element("$set", 3, null);
			for (int i = 0; i < names.Length; i++) {
				string path = names[i].Replace(command.Options.ColumnDelimiters[0], '.');
				set.AddChild(WireQueryBuilder.Value(path, values[i], path));
			}
			return set;
		}
	}

	/// <summary>UPDATE with a SELECT: the documents whose _id the SELECT's rows give are updated as UpdateCommand does.</summary>
	internal sealed class UpdateSelectCommand : IDataCommand {
		public UpdateSelectCommand(IDataConnection connection, DataContext context, SqlUpdateStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			return Writes.Update(this, Statement.GetTableName(), Writes.Ids(this, ((SqlUpdateStatement)Statement).GetSelect()), UpdateCommand.Set(this), true);
		}
	}

	/// <summary>DELETE [WHERE]: every matching document removed; LastResultInfo gives their number.</summary>
	internal sealed class DeleteCommand : IDataCommand {
		public DeleteCommand(IDataConnection connection, DataContext context, SqlDeleteStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			return Delete(this, Writes.Filter(this));
		}

		/// <summary>The delete command on the documents the filter (q) matches, all of them.</summary>
		internal static IResultSet Delete(IDataCommand command, BsonElement filter) {
			BsonElement delete = WireProtocol.Element(null, 3, null);
			delete.AddChild(filter);
			delete.AddChild(WireProtocol.Element("limit", 16, 0));
			BsonElement deletes = WireProtocol.Element("deletes", 4, null);
			deletes.AddChild(delete);
			BsonElement request = WireProtocol.Element(null, 3, null);
			request.AddChild(WireProtocol.Element("delete", 2, command.Statement.GetTableName()));
			request.AddChild(deletes);
			return Writes.Affected(command.Context.RunCommand(command.DatabaseName, request));
		}
	}

	/// <summary>DELETE with a SELECT: the documents whose _id the SELECT's rows give are removed.</summary>
	internal sealed class DeleteSelectCommand : IDataCommand {
		public DeleteSelectCommand(IDataConnection connection, DataContext context, SqlDeleteStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			return DeleteCommand.Delete(this, Writes.Ids(this, ((SqlDeleteStatement)Statement).GetSelect()));
		}
	}
}
