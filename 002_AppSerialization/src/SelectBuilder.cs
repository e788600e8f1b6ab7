using System;
using System.Globalization;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Builds an in-memory result: its columns and its rows, each value kept as text under its
	/// column's name.
	/// </summary>
	internal sealed class SelectBuilder {
		private readonly ConnectionAdapter connection;
		private readonly object context;
		private ResultTable result;

		public SelectBuilder(ConnectionAdapter connection, object context) {
			this.connection = connection;
			this.context = context;
		}

		/// <summary>
		/// Adds a row of values, by position, under these columns.
		/// </summary>
		public SelectBuilder AddRow(ColumnInfo[] columns, RowValues row) {
			if (result == null) {
				result = new ResultTable(columns);
			}
			MetadataRow resultRow = RowFactory.Create();
			for (int i = 0; i < columns.Length; i++) {
				object value = row.GetItemAt(i);
				resultRow.SetString(DataConvert.EscapeIdentifier(columns[i].GetColumnName()), value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			result.Rows.Add(resultRow);
			return this;
		}

		/// <summary>
		/// The result of the rows added.
		/// </summary>
		public IResultSet GetResult() {
			return new TableResultSet(result);
		}

		/// <summary>
		/// A result with these columns and these rows (none when rows is null).
		/// </summary>
		public IResultSet Build(ColumnTable columns, WrappedList<RowValues> rows, SqlTable table) {
			result = new ResultTable(columns.GetColumns());
			if (rows != null) {
				foreach (RowValues row in rows) {
					AddRow(result.Columns, row);
				}
			}
			return GetResult();
		}
	}
}
