using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// INSERT ... VALUES: one document of the columns' values. A write error is raised with its
	/// index, code and message; otherwise the result is LastResultInfo.
	/// </summary>
	internal sealed class InsertValuesCommand : IDataCommand {
		public InsertValuesCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			WrappedList<BsonElement> documents = new WrappedList<BsonElement>();
			documents.Add(Writes.Document(Options, Writes.Names(Statement.GetColumns()), Writes.Values(this)));
			WrappedList<MetadataRow> errors = new WrappedList<MetadataRow>();
			MetadataRow[] rows = Writes.Insert(this, Statement.GetTableName(), documents, errors);
			Exception[] exceptions = new Exception[rows.Length];
			ResultInfoWriter.SetBatchErrors(new int[rows.Length], exceptions, errors);
			if (exceptions[0] != null) {
				throw exceptions[0];
			}
			WriteResults results = new WriteResults();
			ResultInfoWriter.SetRowResults(results, rows, errors);
			return results.GetResult("LastResultInfo");
		}
	}

	/// <summary>
	/// INSERT ... SELECT: a document per row of the SELECT, the values under the INSERT's columns
	/// (by position) or, with none listed, under the SELECT's column names. LastResultInfo has a
	/// row per document.
	/// </summary>
	internal sealed class InsertSelectCommand : IDataCommand {
		public InsertSelectCommand(IDataConnection connection, DataContext context, SqlStatement statement) : base(connection, context, statement, null) {
		}
		protected internal override IResultSet Execute() {
			IResultSet rows = Writes.Select(this, ((SqlInsertStatement)Statement).GetSelect());
			ColumnInfo[] infos = rows.GetMetadata();
			string[] names = Writes.Names(Statement.GetColumns());
			if (names.Length == 0) {
				names = Array.ConvertAll(infos, info => info.GetQueryName());
			}
			WrappedList<BsonElement> documents = new WrappedList<BsonElement>();
			while (rows.Next()) {
				SqlValue[] values = new SqlValue[names.Length];
				for (int i = 0; i < values.Length; i++) {
					values[i] = SqlValue.FromObject(rows.GetValue(i, infos[i].GetDataType()));
				}
				documents.Add(Writes.Document(Options, names, values));
			}
			return Writes.Results(this, Statement.GetTableName(), documents);
		}
	}

	/// <summary>
	/// INSERT into a table mapped by TableLookup: the row (its P_id naming the parent document)
	/// is added as an item at the end of the parent's array. A table with no mapping is inserted
	/// into as CommandFactory runs it (InsertValuesCommand).
	/// </summary>
	internal sealed class TableInsertCommand : IDataCommand {
		public TableInsertCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			TableLookup lookup = TableLookup.Find(Statement.GetTable(), Connection);
			if (lookup == null) {
				return new CommandFactory(Connection, Context, Statement, Parameters, false).CreateCommand().Execute();
			}
			string[] names = Writes.Names(Statement.GetColumns());
			SqlValue[] values = Writes.Values(this);
			BsonElement filter = WireProtocol.Element("q", 3, null);
			BsonElement item = WireProtocol.Element(lookup.Path, 3, null);
			for (int i = 0; i < names.Length; i++) {
				if (DataConvert.StringEquals("P_id", names[i])) {
					filter.AddChild(WireQueryBuilder.Value("_id", values[i], "_id"));
				} else {
					BsonElement value = WireQueryBuilder.Value(null, values[i], names[i]);
					NodeTreeHelper.FillNodeTree(FieldSpec.Parse(names[i], names[i], ",", Options.ColumnDelimiters[0]), item, value.TypeCode, value.Value);
				}
			}
			BsonElement push = WireProtocol.Element("$push", 3, null);
			push.AddChild(item);
			return Writes.Update(this, lookup.Collection, filter, push, false);
		}
	}

	/// <summary>
	/// CALL AddDocument(collection, json): the JSON document, or each document of a JSON array,
	/// inserted; LastResultInfo has a row per document.
	/// </summary>
	internal sealed class AddDocumentCommand : IDataCommand {
		public AddDocumentCommand(IDataConnection connection, DataContext context, SqlCallSPStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			BsonElement json = BsonElement.Parse(Statement.GetParameterList().Get(1).Evaluate().GetValueAsString(""));
			WrappedList<BsonElement> documents = new WrappedList<BsonElement>();
			for (int i = 0; json.TypeCode == 4 && i < json.GetChildCount(); i++) {
				documents.Add(Writes.WithId(json.GetChildAt(i)));
			}
			if (json.TypeCode != 4) {
				documents.Add(Writes.WithId(json));
			}
			return Writes.Results(this, Statement.GetParameterList().Get(0).Evaluate().GetValueAsString(""), documents);
		}
	}

	/// <summary>What the write commands share: documents from values, the insert and update commands, their results.</summary>
	internal static class Writes {
		internal static string[] Names(SqlCollection<SqlColumn> columns) {
			string[] names = new string[columns.Size()];
			for (int i = 0; i < names.Length; i++) {
				names[i] = columns.Get(i).GetColumnName();
			}
			return names;
		}

		/// <summary>The values the statement gives its columns (INSERT, UPDATE SET), parameters bound.</summary>
		internal static SqlValue[] Values(IDataCommand command) {
			SqlCollection<SqlColumn> columns = command.Statement.GetColumns();
			SqlValue[] values = new SqlValue[columns.Size()];
			for (int i = 0; i < values.Length; i++) {
				SqlExpression value = ((SqlGeneralColumn)columns.Get(i)).GetValue();
				if (value is SqlValueExpression && command.Parameters != null) {
					((SqlValueExpression)value).Bind(command.Parameters);
				}
				values[i] = value.Evaluate();
			}
			return values;
		}

		/// <summary>A document of the values at the names' paths (the column delimiter separating their parts).</summary>
		internal static BsonElement Document(ProviderSettings options, string[] names, SqlValue[] values) {
			BsonElement document = WireProtocol.Element(null, 3, null);
			for (int i = 0; i < names.Length; i++) {
				BsonElement value = WireQueryBuilder.Value(null, values[i], names[i]);
				NodeTreeHelper.FillNodeTree(FieldSpec.Parse(names[i], names[i], ",", options.ColumnDelimiters[0]), document, value.TypeCode, value.Value);
			}
			return WithId(document);
		}

		/// <summary>The document, given an _id from GenerateObjectId when it has none.</summary>
		internal static BsonElement WithId(BsonElement document) {
			if (document.FindChildByName("_id") == null) {
				document.AddChild(WireProtocol.Element("_id", 7, QueryHelpers.GenerateObjectId()));
			}
			return document;
		}

		/// <summary>The rows of a SELECT, run as the connection runs it.</summary>
		internal static IResultSet Select(IDataCommand command, SqlQueryStatement select) {
			return new CommandFactory(command.Connection, command.Context, select, command.Parameters, false).CreateCommand().Execute();
		}

		/// <summary>
		/// Inserts the documents (each tried: unordered), the server's write errors (index, code,
		/// errmsg) logged and gathered into errors; a row with the _id of each document. The _ids
		/// of those inserted are the connection's LastInsertIds.
		/// </summary>
		internal static MetadataRow[] Insert(IDataCommand command, string collection, WrappedList<BsonElement> documents, WrappedList<MetadataRow> errors) {
			BsonElement insert = WireProtocol.Element(null, 3, null);
			insert.AddChild(WireProtocol.Element("insert", 2, collection));
			BsonElement list = WireProtocol.Element("documents", 4, null);
			MetadataRow[] rows = new MetadataRow[documents.GetItemCount()];
			for (int i = 0; i < rows.Length; i++) {
				list.AddChild(documents.GetItemAt(i));
				rows[i] = RowFactory.Create();
				rows[i].SetString("_id", string.Concat(documents.GetItemAt(i).FindChildByName("_id").Value));
			}
			insert.AddChild(list);
			insert.AddChild(WireProtocol.Element("ordered", 8, false));
			BsonElement writeErrors = command.Context.RunCommand(command.DatabaseName, insert).FindChildByName("writeErrors");
			if (writeErrors != null) {
				ResultInfoWriter.CollectErrors(command.Context, new WriteErrors(writeErrors), errors);
			}
			string[] ids = Array.ConvertAll(rows, row => row.GetString("_id"));
			foreach (MetadataRow error in errors) {
				ids[DataConvert.ToInt(error.GetString(TableResultSet.IndexKey), 0)] = null;
			}
			((ConnectionAdapter)command.Connection).LastInsertIds = Array.FindAll(ids, id => id != null);
			return rows;
		}

		/// <summary>Inserts the documents; LastResultInfo with a row per document, failed ones with their code and message.</summary>
		internal static IResultSet Results(IDataCommand command, string collection, WrappedList<BsonElement> documents) {
			WrappedList<MetadataRow> errors = new WrappedList<MetadataRow>();
			MetadataRow[] rows = Insert(command, collection, documents, errors);
			WriteResults results = new WriteResults();
			ResultInfoWriter.SetRowResultsTable(results, rows, errors);
			return results.GetResult("LastResultInfo");
		}

		/// <summary>
		/// The update command: the change to the documents the filter (q) matches, all of them or
		/// the first; LastResultInfo with one row giving the number matched.
		/// </summary>
		internal static IResultSet Update(IDataCommand command, string collection, BsonElement filter, BsonElement change, bool multi) {
			BsonElement update = WireProtocol.Element(null, 3, null);
			update.AddChild(filter);
			BsonElement u = WireProtocol.Element("u", 3, null);
			u.AddChild(change);
			update.AddChild(u);
			update.AddChild(WireProtocol.Element("multi", 8, multi));
			BsonElement updates = WireProtocol.Element("updates", 4, null);
			updates.AddChild(update);
			BsonElement request = WireProtocol.Element(null, 3, null);
			request.AddChild(WireProtocol.Element("update", 2, collection));
			request.AddChild(updates);
			return Affected(command.Context.RunCommand(command.DatabaseName, request));
		}

		/// <summary>LastResultInfo with one row: success and the reply's number of documents (n).</summary>
		internal static IResultSet Affected(BsonElement reply) {
			WriteResults results = new WriteResults();
			ResultInfoWriter.SetRowResultsTable(results, new MetadataRow[0], new WrappedList<MetadataRow>());
			RowValues values = new RowValues();
			values.Add(null);
			values.Add("true");
			values.Add(reply.FindChildByName("n").Value);
			values.Add(null);
			values.Add(null);
			results.AddValues(new SqlTable("LastResultInfo"), values);
			return results.GetResult("LastResultInfo");
		}

		/// <summary>The filter of the statement's WHERE (q); no WHERE matches every document.</summary>
		internal static BsonElement Filter(IDataCommand command) {
			BsonElement filter = command.Statement.GetCriteria() == null ? WireProtocol.Element(null, 3, null) : new WireQueryBuilder(command.Connection, command.Options).Condition(command.Statement.GetCriteria());
			filter.Name = "q";
			return filter;
		}

		/// <summary>The filter (q) on the _id values of the SELECT's rows (its column _id).</summary>
		internal static BsonElement Ids(IDataCommand command, SqlQueryStatement select) {
			IResultSet rows = Select(command, select);
			int column = Array.FindIndex(rows.GetMetadata(), info => DataConvert.StringEquals("_id", info.GetColumnName()));
			BsonElement ids = WireProtocol.Element("$in", 4, null);
			while (rows.Next()) {
				ids.AddChild(WireQueryBuilder.Value(null, SqlValue.FromObject(rows.GetValue(column)), "_id"));
			}
			BsonElement test = WireProtocol.Element("_id", 3, null);
			test.AddChild(ids);
			BsonElement filter = WireProtocol.Element("q", 3, null);
			filter.AddChild(test);
			return filter;
		}
	}
}
