using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// SELECT on a table mapped by TableLookup (a child table of a collection): the collection's
	/// documents unwound along the array, one row per item with P_id (the parent's _id) and _index.
	/// A table with no mapping is selected as CommandFactory runs it.
	/// </summary>
	internal sealed class SelectCommand : IDataCommand {
		public SelectCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			TableLookup lookup = TableLookup.Find(Statement.GetTable(), Connection);
			if (lookup == null) {
				return Writes.Select(this, (SqlQueryStatement)Statement);
			}
			ColumnProvider = new TableLookupMetadataProvider(Context, Connection.GetCatalogName());
			ColumnInfo[] infos = ColumnProvider.GetColumnsForStatement(DatabaseName, Statement);
			SqlSelectStatement select = lookup.Rewrite((SqlQueryStatement)Statement);
			QueryBuilder = new WireQueryBuilder(Connection, Options);
			QueryBuilder.Build(select);
			BsonElement pipeline = WireProtocol.Element("pipeline", 4, null);
			BsonElement unwind = WireProtocol.Element("$unwind", 3, null);
			unwind.AddChild(WireProtocol.Element("path", 2, "$" + lookup.Path));
			unwind.AddChild(WireProtocol.Element("includeArrayIndex", 2, "_index"));
			pipeline.AddChild(Cursors.Stage(unwind));
			Cursors.AddStages(pipeline, QueryBuilder.GetQuery(), "filter", "sort", "limit");
			return Cursors.Aggregate(this, lookup.Collection, pipeline, infos, Cursors.Fields(select.GetColumns(), Options));
		}
	}

	/// <summary>
	/// SELECT on a collection through a find cursor, as FindCursorCommand runs it. A function column
	/// such as DOCUMENT(*) gives the whole document as JSON text (SearchDocument).
	/// </summary>
	internal sealed class ViewSelectCommand : IDataCommand {
		public ViewSelectCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters, bool recursiveEvalEnabled = false, bool flag = false) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			return new FindCursorCommand(Connection, Context, Statement, Parameters).Execute();
		}
	}

	/// <summary>
	/// SELECT with DISTINCT, GROUP BY or aggregate functions, through the server's aggregate: the
	/// WHERE as $match, a $group on the plain columns (and the GROUP BY ones) with an accumulator
	/// per function, a $project naming the output columns c0, c1, ... by position, then ORDER BY
	/// and the row limit. Aggregates with no group key give one row over no documents too: COUNT
	/// 0, the others null.
	/// </summary>
	internal sealed class DistinctCommand : IDataCommand {
		public DistinctCommand(IDataConnection connection, DataContext context, SqlQueryStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			SqlQueryStatement select = (SqlQueryStatement)Statement;
			WireQueryBuilder builder = new WireQueryBuilder(Connection, Options);
			QueryBuilder = builder;
			QueryBuilder.Build(Statement);
			ColumnProvider = new CursorMetadataProvider(Connection, Context, Connection.GetCatalogName());
			ColumnTable sampled = new ColumnTable(ColumnProvider.GetColumns(DatabaseName, Statement.GetTableName()));
			BsonElement pipeline = WireProtocol.Element("pipeline", 4, null);
			Cursors.AddStages(pipeline, QueryBuilder.GetQuery(), "filter");
			BsonElement key = WireProtocol.Element("_id", 3, null);
			BsonElement group = WireProtocol.Element("$group", 3, null);
			group.AddChild(key);
			BsonElement project = WireProtocol.Element("$project", 3, null);
			project.AddChild(WireProtocol.Element("_id", 16, 0));
			SqlCollection<SqlColumn> columns = select.GetColumns();
			ColumnInfo[] infos = new ColumnInfo[columns.Size()];
			object[] none = new object[columns.Size()];
			SqlCollection<SqlColumn> outputs = new SqlCollection<SqlColumn>();
			for (int i = 0; i < columns.Size(); i++) {
				SqlColumn column = columns.Get(i);
				string name = "c" + i;
				string title = column.HasAlias() ? column.GetAlias() : column.GetColumnName();
				SqlFormulaColumn function = column as SqlFormulaColumn;
				if (function != null && Array.IndexOf(QueryHelpers.AggregateFunctionNames, column.GetColumnName().ToUpperInvariant()) >= 0) {
					string fn = column.GetColumnName().ToUpperInvariant();
					SqlColumn argument = function.GetParameters().Size() > 0 ? function.GetParameters().Get(0) as SqlColumn : null;
					string path = argument == null || argument is SqlWildcardColumn ? null : "$" + builder.Path(argument);
					BsonElement accumulator = WireProtocol.Element(name, 3, null);
					if (fn == "COUNT") {
						accumulator.AddChild(path == null ? WireProtocol.Element("$sum", 16, 1) : Cursors.CountNonNull(path));
					} else if (fn == "COUNT_DISTINCT") {
						accumulator.AddChild(WireProtocol.Element("$addToSet", 2, path));
					} else {
						accumulator.AddChild(WireProtocol.Element("$" + fn.ToLowerInvariant(), 2, path));
					}
					group.AddChild(accumulator);
					if (fn == "COUNT_DISTINCT") {
						BsonElement size = WireProtocol.Element(name, 3, null);
						size.AddChild(WireProtocol.Element("$size", 2, "$" + name));
						project.AddChild(size);
					} else {
						project.AddChild(WireProtocol.Element(name, 16, 1));
					}
					ColumnInfo source = argument == null ? null : sampled.FindColumn(argument.GetColumnName());
					int type = fn.StartsWith("COUNT") ? DataTypeEnum.Integer : fn == "AVG" ? 8 : function.GetResultType(source != null ? source.GetDataType() : DataTypeEnum.String);
					infos[i] = new ColumnInfo(title, type, 0);
					none[i] = fn.StartsWith("COUNT") ? (object)0 : null;
				} else {
					key.AddChild(WireProtocol.Element(name, 2, "$" + builder.Path(column)));
					project.AddChild(WireProtocol.Element(name, 2, "$_id." + name));
					ColumnInfo source = sampled.FindColumn(column.GetColumnName());
					infos[i] = new ColumnInfo(title, source != null ? source.GetDataType() : DataTypeEnum.String, 0);
				}
				outputs.Add(new SqlGeneralColumn(name));
			}
			for (int i = 0; i < select.GetGroupBy().Size(); i++) {
				key.AddChild(WireProtocol.Element("g" + i, 2, "$" + builder.Path(select.GetGroupBy().Get(i))));
			}
			if (key.GetChildCount() == 0) {
				key.TypeCode = 10;
			}
			pipeline.AddChild(Cursors.Stage(group));
			pipeline.AddChild(Cursors.Stage(project));
			if (select.GetOrderBy().Size() > 0) {
				BsonElement sort = WireProtocol.Element("$sort", 3, null);
				for (int i = 0; i < select.GetOrderBy().Size(); i++) {
					SqlOrderSpec order = select.GetOrderBy().Get(i);
					sort.AddChild(WireProtocol.Element(OutputName(columns, order.GetColumn()), 16, order.IsDescending() ? -1 : 1));
				}
				pipeline.AddChild(Cursors.Stage(sort));
			}
			if (select.GetLimit() > 0) {
				pipeline.AddChild(Cursors.Stage(WireProtocol.Element("$limit", 16, select.GetLimit())));
			}
			IResultSet rows = Cursors.Aggregate(this, Statement.GetTableName(), pipeline, infos, Cursors.Fields(outputs, Options));
			return key.TypeCode == 10 ? new RowsOrOne(rows, none) : rows;
		}

		/// <summary>The output name (c0, c1, ...) of the select column an ORDER BY column names by name or alias.</summary>
		private static string OutputName(SqlCollection<SqlColumn> columns, SqlColumn order) {
			for (int i = 0; i < columns.Size(); i++) {
				if (DataConvert.EqualsIgnoreCase(order.GetColumnName(), columns.Get(i).GetAlias()) || (!(columns.Get(i) is SqlFormulaColumn) && DataConvert.EqualsIgnoreCase(order.GetColumnName(), columns.Get(i).GetColumnName()))) {
					return "c" + i;
				}
			}
			return order.GetColumnName();
		}
	}

	/// <summary>The rows of a result; where it has none, one row of the given values.</summary>
	internal sealed class RowsOrOne : IResultSet {
		private readonly IResultSet rows;
		private readonly object[] values;
		/// <summary>0 before the first row, 1 on a row of the result, 2 on the given row, 3 past the end.</summary>
		private int state;
		public RowsOrOne(IResultSet rows, object[] values) {
			this.rows = rows;
			this.values = values;
		}
		public bool Next() {
			state = state == 0 ? (rows.Next() ? 1 : 2) : state == 1 && rows.Next() ? 1 : 3;
			return state < 3;
		}
		public object GetValue(int index) {
			return state == 1 ? rows.GetValue(index) : values[index];
		}
		public object GetValue(int index, int dataType) {
			return DataConvert.ToDataType(GetValue(index), dataType);
		}
		public ColumnInfo[] GetMetadata() {
			return rows.GetMetadata();
		}
		public void Close() {
			rows.Close();
			state = 3;
		}
	}

	/// <summary>
	/// SELECT COUNT(*) or COUNT(column) alone, when EnableAggregateCount is on: the server's count
	/// command with the WHERE as its query (COUNT(column) counts the rows where it is not null).
	/// </summary>
	internal sealed class CountAggregationCommand : IDataCommand {
		public CountAggregationCommand(IDataConnection connection, DataContext context, SqlQueryStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			WireQueryBuilder builder = new WireQueryBuilder(Connection, Options);
			QueryBuilder = builder;
			QueryBuilder.Build(Statement);
			SqlFormulaColumn count = (SqlFormulaColumn)Statement.GetColumns().Get(0);
			BsonElement filter = QueryBuilder.GetQuery().FindChildByName("filter");
			SqlColumn argument = count.GetParameters().Size() > 0 ? count.GetParameters().Get(0) as SqlColumn : null;
			if (argument != null && !(argument is SqlWildcardColumn)) {
				BsonElement notNull = WireProtocol.Element(null, 3, null);
				BsonElement test = WireProtocol.Element(builder.Path(argument), 3, null);
				test.AddChild(WireProtocol.Element("$ne", 10, null));
				notNull.AddChild(test);
				if (filter != null) {
					BsonElement both = WireProtocol.Element("$and", 4, null);
					filter.Name = null;
					both.AddChild(filter);
					both.AddChild(notNull);
					notNull = WireProtocol.Element(null, 3, null);
					notNull.AddChild(both);
				}
				filter = notNull;
			}
			BsonElement command = WireProtocol.Element(null, 3, null);
			command.AddChild(WireProtocol.Element("count", 2, Statement.GetTableName()));
			if (filter != null) {
				filter.Name = "query";
				command.AddChild(filter);
			}
			BsonElement reply = Context.RunCommand(DatabaseName, command);
			ColumnInfo info = new ColumnInfo(count.HasAlias() ? count.GetAlias() : count.GetColumnName(), DataTypeEnum.Integer, 0);
			MetadataRow row = RowFactory.Create();
			row.SetString(DataConvert.EscapeIdentifier(info.GetColumnName()), string.Concat(reply.FindChildByName("n").Value));
			ResultTable table = new ResultTable(new ColumnInfo[] { info });
			table.Rows.Add(row);
			return new TableResultSet(table);
		}
	}

	/// <summary>
	/// What the SELECT commands share: the fields a row is read by, the cursor over a find or an
	/// aggregate reply, and pipeline stages.
	/// </summary>
	internal static class Cursors {
		/// <summary>The status fields of a cursor reply: ok, code, errmsg and cursor.id (the row's first four values).</summary>
		internal const string StatusFields = "ok, code, errmsg, cursor.id";

		/// <summary>
		/// A field per column, its values following the status values.
		/// </summary>
		internal static FieldSpec[] Fields(SqlCollection<SqlColumn> columns, ProviderSettings options) {
			FieldSpec[] fields = new FieldSpec[columns.Size()];
			for (int i = 0; i < columns.Size(); i++) {
				fields[i] = Field(columns.Get(i), options);
				fields[i].Index = i + 4;
			}
			return fields;
		}

		/// <summary>
		/// The field a column is read by: its path (the column delimiter separating its parts); a
		/// function column reads the whole document.
		/// </summary>
		internal static FieldSpec Field(SqlColumn column, ProviderSettings options) {
			return column is SqlFormulaColumn
				? FieldSpec.Parse("$ROOT", "$ROOT", ",", '.').Children.GetItemAt(0)
				: FieldSpec.Parse(column.GetColumnName(), column.GetAlias(), ",", options.ColumnDelimiters[0]);
		}

		/// <summary>The rows of the command's request: its first batch, then getMore until the cursor id is 0.</summary>
		internal static IResultSet Open(IDataCommand command, ColumnInfo[] infos, FieldSpec[] fields) {
			FieldSpec[] statusFields = FieldSpec.CreateMany(StatusFields, StatusFields);
			IDocumentQuery firstQuery = new DocumentQuery(command.Options, ColumnQuery.FirstBatch, fields, statusFields);
			IDocumentQuery nextQuery = new DocumentQuery(command.Options, ColumnQuery.NextBatch, fields, statusFields);
			return new CursorResultSet(infos, new ResponseReader(command.Context, command.Request, firstQuery, nextQuery, statusFields.Length - 1), statusFields.Length, command.Parameters, command.Options);
		}

		/// <summary>The rows of an aggregate command over a collection (its cursor read as Open does).</summary>
		internal static IResultSet Aggregate(IDataCommand command, string collection, BsonElement pipeline, ColumnInfo[] infos, FieldSpec[] fields) {
			BsonElement aggregate = WireProtocol.Element(null, 3, null);
			aggregate.AddChild(WireProtocol.Element("aggregate", 2, collection));
			aggregate.AddChild(pipeline);
			BsonElement cursor = WireProtocol.Element("cursor", 3, null);
			if (command.Options.BatchSize > 0) {
				cursor.AddChild(WireProtocol.Element("batchSize", 16, command.Options.BatchSize));
			}
			aggregate.AddChild(cursor);
			command.Request = new QueryRequest(command.DatabaseName, collection, command.Options.BatchSize);
			command.Request.Query = aggregate;
			command.Request.Limit = -1;
			return Open(command, infos, fields);
		}

		/// <summary>A pipeline stage: a document holding the operator element.</summary>
		internal static BsonElement Stage(BsonElement operation) {
			BsonElement stage = WireProtocol.Element(null, 3, null);
			stage.AddChild(operation);
			return stage;
		}

		/// <summary>The find command's filter, sort and limit (those present) as $match, $sort and $limit stages.</summary>
		internal static void AddStages(BsonElement pipeline, BsonElement find, params string[] names) {
			foreach (string name in names) {
				BsonElement part = find.FindChildByName(name);
				if (part != null) {
					part.Name = name == "filter" ? "$match" : "$" + name;
					pipeline.AddChild(Stage(part));
				}
			}
		}

		/// <summary>{$sum: {$cond: [{$gt: [path, null]}, 1, 0]}}: counts the documents whose value at path is not null.</summary>
		internal static BsonElement CountNonNull(string path) {
			BsonElement compare = WireProtocol.Element("$gt", 4, null);
			compare.AddChild(WireProtocol.Element(null, 2, path));
			compare.AddChild(WireProtocol.Element(null, 10, null));
			BsonElement test = WireProtocol.Element(null, 3, null);
			test.AddChild(compare);
			BsonElement choice = WireProtocol.Element("$cond", 4, null);
			choice.AddChild(test);
			choice.AddChild(WireProtocol.Element(null, 16, 1));
			choice.AddChild(WireProtocol.Element(null, 16, 0));
			BsonElement sum = WireProtocol.Element("$sum", 3, null);
			sum.AddChild(choice);
			return sum;
		}
	}
}
