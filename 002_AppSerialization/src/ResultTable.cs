using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// An in-memory result: its columns and its rows.
	/// </summary>
	internal class ResultTable {
		public readonly ColumnInfo[] Columns;
		public readonly WrappedList<MetadataRow> Rows = new WrappedList<MetadataRow>();
		public ResultTable(ColumnInfo[] columns) {
			Columns = columns;
		}
	}

	/// <summary>
	/// Reads a ResultTable row by row; a value is the row's text under the column's name as
	/// DataConvert.EscapeIdentifier writes it.
	/// </summary>
	internal class TableResultSet : IResultSet {
		/// <summary>
		/// Keys of a write-error row: the failed item's index, the error code and its message.
		/// </summary>
		public static readonly string IndexKey = "index";
		public static readonly string CodeKey = "code";
		public static readonly string MessageKey = "errmsg";
		private readonly ResultTable table;
		private int position = -1;
		public TableResultSet(ResultTable table) {
			this.table = table;
		}
		public bool Next() {
			if (position < table.Rows.GetItemCount()) {
				position++;
			}
			return position < table.Rows.GetItemCount();
		}
		public object GetValue(int index) {
			return table.Rows.GetItemAt(position).GetString(DataConvert.EscapeIdentifier(table.Columns[index].GetColumnName()));
		}
		public object GetValue(int index, int dataType) {
			return DataConvert.ToDataType(GetValue(index), dataType);
		}
		public ColumnInfo[] GetMetadata() {
			return table.Columns;
		}
		/// <summary>The sum of the AffectedRows column (LastResultInfo); -1 for a table without it.</summary>
		public int AffectedRows() {
			if (Array.FindIndex(table.Columns, column => column.GetColumnName() == "AffectedRows") < 0) {
				return -1;
			}
			int affected = 0;
			for (int i = 0; i < table.Rows.GetItemCount(); i++) {
				affected += DataConvert.ToInt(table.Rows.GetItemAt(i).GetString("AffectedRows"), 0);
			}
			return affected;
		}
		public void Close() {
			position = table.Rows.GetItemCount();
		}
	}

	/// <summary>
	/// A result with no columns and no rows.
	/// </summary>
	internal class EmptyResultSet : IResultSet {
		public bool Next() {
			return false;
		}
		public object GetValue(int index) {
			throw new InvalidOperationException("The result has no rows.");
		}
		public object GetValue(int index, int dataType) {
			return GetValue(index);
		}
		public ColumnInfo[] GetMetadata() {
			return new ColumnInfo[0];
		}
		public void Close() {
		}
	}
}
