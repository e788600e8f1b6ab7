using System;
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
		private MetadataWrapper sourceMetadata;
		private SourceOptions options;
		private bool schemaOnly;
		private ColumnInfo[] metadata;
		private readonly WrappedList<SqlValue[]> rows = new WrappedList<SqlValue[]>();
		private int position = -1;

		public QueryExecutor(ConnectionAdapter connection, SqlQueryStatement query, IResultSet source) {
			this.connection = connection;
			this.query = query;
			this.source = source;
		}

		/// <summary>
		/// Sets the source's column metadata.
		/// </summary>
		public void C(MetadataWrapper metadata) {
			sourceMetadata = metadata;
		}

		/// <summary>
		/// Sets the evaluation options.
		/// </summary>
		public void A(SourceOptions options) {
			this.options = options;
		}

		/// <summary>
		/// Sets schema-only: f() then works out the result columns and reads no rows.
		/// </summary>
		public void y(bool value) {
			schemaOnly = value;
		}

		/// <summary>
		/// Runs the select over the source: the result columns are typed by ColumnInfoResolver over
		/// the source's columns; each source row that meets the WHERE condition gives one row of the
		/// select's expressions, evaluated with the columns they read bound to that row.
		/// </summary>
		public void f() {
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
			while (source.Next()) {
				for (int i = 0; i < columns.Size(); i++) {
					Bind(columns.Get(i), sourceColumns);
				}
				if (query.GetCriteria() != null && !Matches(query.GetCriteria(), sourceColumns)) {
					continue;
				}
				SqlValue[] values = new SqlValue[columns.Size()];
				for (int i = 0; i < columns.Size(); i++) {
					values[i] = columns.Get(i).Evaluate();
				}
				rows.Add(values);
			}
		}

		/// <summary>
		/// Gives each source column the expression reads its value in the current source row.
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
			else if (expression is SqlGeneralColumn) {
				SqlColumn column = (SqlColumn)expression;
				int index = sourceColumns.O(column.GetColumnName(), null);
				if (index < 0) {
					throw MessageFormatter.CreateException("", "The column [{0}] does not exist.", new object[] { column.GetColumnName() });
				}
				column.SetRowValue(SqlValue.FromObject(source.GetValue(index)));
			}
		}

		/// <summary>
		/// Whether the current row meets the condition: values compare as numbers when both are
		/// numbers, otherwise as text ignoring case (LIKE with % and _); NULL meets nothing.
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
			SqlValue l = criteria.GetLeft().Evaluate();
			SqlValue r = criteria.GetRight().Evaluate();
			if (l.GetValueType() == SqlValueType.NULL || r.GetValueType() == SqlValueType.NULL) {
				return false;
			}
			if (criteria.GetOperator() == ComparisonType.LIKE) {
				return DataConvert.Like(l.GetValueAsString(""), r.GetValueAsString(""));
			}
			int order;
			if (l.GetValueType() == SqlValueType.NUMBER && r.GetValueType() == SqlValueType.NUMBER) {
				order = Convert.ToDecimal(l.GetNumber(), CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(r.GetNumber(), CultureInfo.InvariantCulture));
			}
			else {
				order = string.Compare(l.GetValueAsString(""), r.GetValueAsString(""), StringComparison.OrdinalIgnoreCase);
			}
			switch (criteria.GetOperator()) {
				case ComparisonType.EQUAL: return order == 0;
				case ComparisonType.BIGGER: return order > 0;
				case ComparisonType.BIGGER_EQUAL: return order >= 0;
				case ComparisonType.SMALLER: return order < 0;
				default: return order <= 0;
			}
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
