using System;
using System.Text;
using System.Text.RegularExpressions;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Builds the query document and the projection of a statement.
	/// </summary>
	internal interface IQueryBuilder {
		void Build(SqlStatement statement);
		BsonElement GetQuery();
		BsonElement GetProjection();
	}

	/// <summary>
	/// Builds the find command (filter and projection) of a SELECT.
	/// </summary>
	internal sealed class WireQueryBuilder : IQueryBuilder {
		private readonly ProviderSettings options;
		private BsonElement query;
		private BsonElement projection;

		public WireQueryBuilder(IDataConnection connection, ProviderSettings options) {
			this.options = options;
		}

		/// <summary>
		/// The find command on the statement's table: the WHERE condition as its filter, named
		/// columns (no *, no function such as DOCUMENT(*)) as its projection, which the command
		/// carries too, ORDER BY as its sort, the offset as skip, the row limit and the batch size of the settings.
		/// </summary>
		public void Build(SqlStatement statement) {
			query = WireProtocol.Element(null, 3, null);
			query.AddChild(WireProtocol.Element("find", 2, statement.GetTableName()));
			if (statement.GetCriteria() != null) {
				BsonElement filter = Condition(statement.GetCriteria());
				filter.Name = "filter";
				query.AddChild(filter);
			}
			projection = null;
			SqlCollection<SqlColumn> columns = statement.GetColumns();
			for (int i = 0; columns != null && i < columns.Size(); i++) {
				if (columns.Get(i) is SqlWildcardColumn || columns.Get(i) is SqlFormulaColumn) {
					projection = null;
					break;
				}
				if (projection == null) {
					projection = WireProtocol.Element("projection", 3, null);
				}
				projection.AddChild(WireProtocol.Element(Path(columns.Get(i)), 16, 1));
			}
			if (projection != null) {
				query.AddChild(projection);
			}
			SqlQueryStatement select = statement as SqlQueryStatement;
			if (select != null && select.GetOrderBy().Size() > 0) {
				BsonElement sort = WireProtocol.Element("sort", 3, null);
				for (int i = 0; i < select.GetOrderBy().Size(); i++) {
					SqlOrderSpec order = select.GetOrderBy().Get(i);
					sort.AddChild(WireProtocol.Element(Path(order.GetColumn()), 16, order.IsDescending() ? -1 : 1));
				}
				query.AddChild(sort);
			}
			if (select != null && select.GetOffset() > 0) {
				query.AddChild(WireProtocol.Element("skip", 16, select.GetOffset()));
			}
			if (select != null && select.GetLimit() > 0) {
				query.AddChild(WireProtocol.Element("limit", 16, select.GetLimit()));
			}
			if (options != null && options.BatchSize > 0) {
				query.AddChild(WireProtocol.Element("batchSize", 16, options.BatchSize));
			}
		}

		/// <summary>The document path of a column: its name with the column delimiter read as '.'.</summary>
		internal string Path(SqlColumn column) {
			return options == null ? column.GetColumnName() : column.GetColumnName().Replace(options.ColumnDelimiters[0], '.');
		}

		/// <summary>
		/// The filter document of a condition: AND/OR as $and/$or, = as the value itself, the
		/// other comparisons as $ne/$gt/$gte/$lt/$lte, IN as $in, LIKE as an anchored $regex
		/// (% any text, _ one character), IS NULL as null (a missing field matches too).
		/// </summary>
		internal BsonElement Condition(SqlConditionNode node) {
			BsonElement filter = WireProtocol.Element(null, 3, null);
			SqlCondition condition = node as SqlCondition;
			if (condition != null) {
				BsonElement list = WireProtocol.Element(condition.GetOperator() == SqlLogicalOperator.And ? "$and" : "$or", 4, null);
				list.AddChild(Condition(condition.GetLeft()));
				list.AddChild(Condition(condition.GetRight()));
				filter.AddChild(list);
				return filter;
			}
			SqlCriteria criteria = (SqlCriteria)node;
			string path = Path((SqlColumn)criteria.GetLeft());
			BsonElement test;
			switch (criteria.GetOperator()) {
				case ComparisonType.EQUAL:
					test = Value(path, criteria.GetRight().Evaluate(), path);
					break;
				case ComparisonType.IS_NULL:
					test = WireProtocol.Element(path, 10, null);
					break;
				case ComparisonType.IN:
					test = WireProtocol.Element(path, 3, null);
					BsonElement values = WireProtocol.Element("$in", 4, null);
					SqlCollection<SqlExpression> items = ((SqlListExpression)criteria.GetRight()).GetItems();
					for (int i = 0; i < items.Size(); i++) {
						values.AddChild(Value(null, items.Get(i).Evaluate(), path));
					}
					test.AddChild(values);
					break;
				case ComparisonType.LIKE:
					test = WireProtocol.Element(path, 3, null);
					test.AddChild(WireProtocol.Element("$regex", 2, DataConvert.LikePattern(criteria.GetRight().Evaluate().GetValueAsString(""))));
					break;
				default:
					test = WireProtocol.Element(path, 3, null);
					test.AddChild(Value(Operators[(int)criteria.GetOperator()], criteria.GetRight().Evaluate(), path));
					break;
			}
			filter.AddChild(test);
			return filter;
		}

		/// <summary>The query operators of the comparisons, by ComparisonType.</summary>
		private static readonly string[] Operators = new string[] { "$eq", null, "$gt", "$gte", "$lt", "$lte", "$ne" };

		/// <summary>
		/// A value as a named element of its BSON type; a 24-digit hex text compared with _id is
		/// an ObjectId.
		/// </summary>
		internal static BsonElement Value(string name, SqlValue value, string path) {
			object raw = value.GetOriginalValue();
			switch (value.GetValueType()) {
				case SqlValueType.NULL:
					return WireProtocol.Element(name, 10, null);
				case SqlValueType.BOOLEAN:
					return WireProtocol.Element(name, 8, raw);
				case SqlValueType.DATETIME:
					return WireProtocol.Element(name, 9, (long)(((DateTime)raw).ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
				case SqlValueType.BINARY:
					return WireProtocol.Element(name, 5, Convert.ToBase64String((byte[])raw));
				case SqlValueType.NUMBER:
					object number = value.GetNumber();
					return WireProtocol.Element(name, number is int ? 16 : number is long ? 18 : number is decimal ? 19 : 1, number);
			}
			string text = value.GetValueAsString("");
			if (path == "_id" && Regex.IsMatch(text, "^[0-9a-fA-F]{24}$")) {
				return WireProtocol.Element(name, 7, text);
			}
			return WireProtocol.Element(name, 2, text);
		}

		public BsonElement GetQuery() {
			return query;
		}

		public BsonElement GetProjection() {
			return projection;
		}
	}

	/// <summary>
	/// Builds the eval command of a CALL eval(...).
	/// </summary>
	internal sealed class EvalQueryBuilder : IQueryBuilder {
		private BsonElement query;

		public EvalQueryBuilder(IDataConnection connection, ProviderSettings options) {
		}

		/// <summary>
		/// The eval command: the CALL's first argument is the function's code, the others its
		/// arguments, each as a value of its type.
		/// </summary>
		public void Build(SqlStatement statement) {
			SqlCollection<SqlValueExpression> arguments = statement.GetParameterList();
			query = WireProtocol.Element(null, 3, null);
			query.AddChild(WireProtocol.Element("eval", 13, arguments.Get(0).Evaluate().GetValueAsString("")));
			BsonElement args = WireProtocol.Element("args", 4, null);
			for (int i = 1; i < arguments.Size(); i++) {
				args.AddChild(WireQueryBuilder.Value(null, arguments.Get(i).Evaluate(), null));
			}
			query.AddChild(args);
		}

		public BsonElement GetQuery() {
			return query;
		}

		/// <summary>An eval command has no projection.</summary>
		public BsonElement GetProjection() {
			return null;
		}
	}
}
