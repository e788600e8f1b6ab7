using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Runs a select (its expressions, conditions and functions) over the rows of a source
	/// result, and is itself the result of the select.
	/// </summary>
	internal sealed class QueryExecutor : IResultSet {
		private readonly ConnectionAdapter connection;
		private readonly SqlQueryStatement query;
		private readonly IResultSet source;
		private readonly QueryParameterCollection parameters;
		private MetadataWrapper sourceMetadata;
		private SourceOptions options;
		private bool schemaOnly;
		private ColumnInfo[] metadata;
		private readonly WrappedList<SqlValue[]> rows = new WrappedList<SqlValue[]>();
		private int position = -1;

		public QueryExecutor(ConnectionAdapter connection, SqlQueryStatement query, IResultSet source, QueryParameterCollection parameters) {
			this.connection = connection;
			this.query = query;
			this.source = source;
			this.parameters = parameters;
		}

		/// <summary>
		/// Sets the source's column metadata.
		/// </summary>
		public void SetSourceMetadata(MetadataWrapper metadata) {
			sourceMetadata = metadata;
		}

		/// <summary>
		/// Sets the evaluation options.
		/// </summary>
		public void SetOptions(SourceOptions options) {
			this.options = options;
		}

		/// <summary>
		/// Sets schema-only: Execute() then works out the result columns and reads no rows.
		/// </summary>
		public void SetSchemaOnly(bool value) {
			schemaOnly = value;
		}

		/// <summary>
		/// Runs the select over the source: the result columns are typed by ColumnInfoResolver over
		/// the source's columns; each source row that meets the WHERE condition gives one row of the
		/// select's expressions, evaluated with the columns they read bound to that row and the
		/// parameters bound to the statement's parameters. An aggregate select list gives one row
		/// over the matching rows.
		/// </summary>
		public void Execute() {
			ColumnTable sourceColumns = new ColumnTable(sourceMetadata.GetColumns());
			NameTableMap<string, ColumnTable> tables = new NameTableMap<string, ColumnTable>();
			tables.Put(query.GetTable().GetValidName().ToLower(), sourceColumns);
			ColumnInfoResolver resolver = new ColumnInfoResolver(connection, query, tables, true);
			SqlCollection<SqlColumn> columns = query.GetColumns();
			metadata = new ColumnInfo[columns.Size()];
			for (int i = 0; i < columns.Size(); i++) {
				metadata[i] = resolver.GetColumnInfo(null, columns.Get(i));
			}
			if (schemaOnly) {
				return;
			}
			bool aggregate = QueryHelpers.HasColumnMatching(query, QueryHelpers.AggregateFunctionNames);
			while (source.Next()) {
				for (int i = 0; i < columns.Size(); i++) {
					Bind(columns.Get(i), sourceColumns);
				}
				if (query.GetCriteria() != null && !Matches(query.GetCriteria(), sourceColumns)) {
					continue;
				}
				SqlValue[] values = new SqlValue[columns.Size()];
				for (int i = 0; i < columns.Size(); i++) {
					values[i] = aggregate && Argument(columns.Get(i)) != null ? Argument(columns.Get(i)).Evaluate() : columns.Get(i).Evaluate();
				}
				rows.Add(values);
			}
			if (aggregate) {
				SqlValue[] total = new SqlValue[columns.Size()];
				for (int i = 0; i < columns.Size(); i++) {
					total[i] = Aggregate(columns.Get(i), i);
				}
				rows.Clear();
				rows.Add(total);
			}
		}

		/// <summary>
		/// The argument an aggregate function reads in each row; null for another column and for
		/// COUNT(*), whose value in a row is 1.
		/// </summary>
		private static SqlExpression Argument(SqlColumn column) {
			SqlFormulaColumn function = column as SqlFormulaColumn;
			if (function == null || Array.IndexOf(QueryHelpers.AggregateFunctionNames, column.GetColumnName().ToUpperInvariant()) < 0 || function.GetParameters().Size() == 0 || function.GetParameters().Get(0) is SqlWildcardColumn) {
				return null;
			}
			return function.GetParameters().Get(0);
		}

		/// <summary>
		/// A column's value over the rows read: COUNT the non-NULL values, COUNT_DISTINCT the
		/// different ones, SUM, AVG, MIN and MAX over the non-NULL values (NULL over none); another
		/// column its value in the first row.
		/// </summary>
		private SqlValue Aggregate(SqlColumn column, int index) {
			string function = column is SqlFormulaColumn ? column.GetColumnName().ToUpperInvariant() : null;
			SqlValue result = SqlValue.FromObject(null);
			decimal sum = 0;
			HashSet<string> distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int count = 0;
			for (int i = 0; i < rows.GetItemCount(); i++) {
				SqlValue value = rows.GetItemAt(i)[index];
				if (function == null || value.GetValueType() == SqlValueType.NULL) {
					result = function == null && i == 0 ? value : result;
					continue;
				}
				count++;
				distinct.Add(value.GetValueAsString(""));
				if (function == "SUM" || function == "AVG") {
					sum += Convert.ToDecimal(value.GetNumber(), CultureInfo.InvariantCulture);
				}
				else if (result.GetValueType() == SqlValueType.NULL || (function == "MIN" ? Compare(value, result) < 0 : Compare(value, result) > 0)) {
					result = value;
				}
			}
			switch (function) {
				case "COUNT": return new SqlValue(SqlValueType.NUMBER, count);
				case "COUNT_DISTINCT": return new SqlValue(SqlValueType.NUMBER, distinct.Count);
				case "SUM": return count == 0 ? result : new SqlValue(SqlValueType.NUMBER, sum);
				case "AVG": return count == 0 ? result : new SqlValue(SqlValueType.NUMBER, sum / count);
			}
			return result;
		}

		/// <summary>
		/// Gives each source column the expression reads its value in the current source row, and
		/// each parameter its value.
		/// </summary>
		private void Bind(SqlExpression expression, ColumnTable sourceColumns) {
			if (expression is SqlOperationColumn) {
				Bind(((SqlOperationColumn)expression).GetLeft(), sourceColumns);
				Bind(((SqlOperationColumn)expression).GetRight(), sourceColumns);
			}
			else if (expression is SqlFormulaColumn) {
				foreach (SqlExpression argument in ((SqlFormulaColumn)expression).GetParameters()) {
					Bind(argument, sourceColumns);
				}
			}
			else if (expression is SqlListExpression) {
				foreach (SqlExpression item in ((SqlListExpression)expression).GetItems()) {
					Bind(item, sourceColumns);
				}
			}
			else if (expression is SqlValueExpression && parameters != null) {
				((SqlValueExpression)expression).Bind(parameters);
			}
			else if (expression is SqlGeneralColumn) {
				SqlColumn column = (SqlColumn)expression;
				int index = sourceColumns.IndexOf(column.GetColumnName(), null);
				if (index < 0) {
					throw MessageFormatter.CreateException("", "The column [{0}] does not exist.", new object[] { column.GetColumnName() });
				}
				column.SetRowValue(SqlValue.FromObject(source.GetValue(index)));
			}
		}

		/// <summary>
		/// Whether the current row meets the condition: values compare as numbers when both are
		/// numbers, otherwise as text ignoring case (LIKE with % and _); IS NULL meets NULL, IN
		/// a value equal to one of the list; otherwise NULL meets nothing.
		/// </summary>
		private bool Matches(SqlConditionNode node, ColumnTable sourceColumns) {
			if (node is SqlCondition) {
				SqlCondition condition = (SqlCondition)node;
				bool left = Matches(condition.GetLeft(), sourceColumns);
				bool right = Matches(condition.GetRight(), sourceColumns);
				return condition.GetOperator() == SqlLogicalOperator.And ? left && right : left || right;
			}
			SqlCriteria criteria = (SqlCriteria)node;
			Bind(criteria.GetLeft(), sourceColumns);
			Bind(criteria.GetRight(), sourceColumns);
			SqlValue leftValue = criteria.GetLeft().Evaluate();
			if (criteria.GetOperator() == ComparisonType.IS_NULL || leftValue.GetValueType() == SqlValueType.NULL) {
				return criteria.GetOperator() == ComparisonType.IS_NULL && leftValue.GetValueType() == SqlValueType.NULL;
			}
			if (criteria.GetOperator() == ComparisonType.IN) {
				foreach (SqlExpression item in ((SqlListExpression)criteria.GetRight()).GetItems()) {
					if (item.Evaluate().GetValueType() != SqlValueType.NULL && Compare(leftValue, item.Evaluate()) == 0) {
						return true;
					}
				}
				return false;
			}
			SqlValue rightValue = criteria.GetRight().Evaluate();
			if (rightValue.GetValueType() == SqlValueType.NULL) {
				return false;
			}
			if (criteria.GetOperator() == ComparisonType.LIKE) {
				return DataConvert.Like(leftValue.GetValueAsString(""), rightValue.GetValueAsString(""));
			}
			int order = Compare(leftValue, rightValue);
			switch (criteria.GetOperator()) {
				case ComparisonType.EQUAL: return order == 0;
				case ComparisonType.NOT_EQUAL: return order != 0;
				case ComparisonType.BIGGER: return order > 0;
				case ComparisonType.BIGGER_EQUAL: return order >= 0;
				case ComparisonType.SMALLER: return order < 0;
				default: return order <= 0;
			}
		}

		/// <summary>
		/// The order of two values: as numbers when both are numbers, otherwise as text ignoring case.
		/// </summary>
		private static int Compare(SqlValue left, SqlValue right) {
			if (left.GetValueType() == SqlValueType.NUMBER && right.GetValueType() == SqlValueType.NUMBER) {
				return Convert.ToDecimal(left.GetNumber(), CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right.GetNumber(), CultureInfo.InvariantCulture));
			}
			return string.Compare(left.GetValueAsString(""), right.GetValueAsString(""), StringComparison.OrdinalIgnoreCase);
		}

		public bool Next() {
			if (position < rows.GetItemCount()) {
				position++;
			}
			return position < rows.GetItemCount();
		}

		/// <summary>
		/// The value of the current row; null for NULL.
		/// </summary>
		public object GetValue(int index) {
			SqlValue value = rows.GetItemAt(position)[index];
			if (value.GetValueType() == SqlValueType.NULL) {
				return null;
			}
			return value.GetValueType() == SqlValueType.NUMBER ? value.GetNumber() : value.GetOriginalValue();
		}

		/// <summary>The value converted to a data type code (see DataConvert.ToDataType).</summary>
		public object GetValue(int index, int dataType) {
			return DataConvert.ToDataType(GetValue(index), dataType);
		}

		public ColumnInfo[] GetMetadata() {
			return metadata;
		}

		public void Close() {
			position = rows.GetItemCount();
			source.Close();
		}
	}
}
