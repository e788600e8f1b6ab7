using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// An ordered list of columns (the schema of a table or a result). Names are matched without
	/// regard to case.
	/// </summary>
	internal class ColumnTable {
		private readonly List<ColumnInfo> columns = new List<ColumnInfo>();
		public ColumnTable() {
		}
		public ColumnTable(ColumnInfo[] columns) {
			this.columns.AddRange(columns);
		}
		public void Add(ColumnInfo column) {
			columns.Add(column);
		}
		public int GetCount() {
			return columns.Count;
		}
		/// <summary>
		/// All columns as an array.
		/// </summary>
		public ColumnInfo[] GetColumns() {
			return columns.ToArray();
		}
		/// <summary>
		/// The column at a position.
		/// </summary>
		public ColumnInfo GetColumn(int index) {
			return columns[index];
		}
		public string GetColumnName(int index) {
			return columns[index].GetColumnName();
		}
		public bool IsKeyColumn(int index) {
			return columns[index].GetIsKey();
		}
		/// <summary>
		/// The position of the column with this name, or with this query name (alias) when name is
		/// null; -1 if there is none.
		/// </summary>
		public int IndexOf(string name, string alias) {
			for (int i = 0; i < columns.Count; i++) {
				string value = name != null ? columns[i].GetColumnName() : columns[i].GetQueryName();
				if (string.Equals(value, name != null ? name : alias, StringComparison.OrdinalIgnoreCase)) {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// The column with this name, or null.
		/// </summary>
		public ColumnInfo FindColumn(string name) {
			int index = IndexOf(name, null);
			return index < 0 ? null : columns[index];
		}
		/// <summary>
		/// Whether a column has this name.
		/// </summary>
		public bool HasColumn(string name) {
			return IndexOf(name, null) > -1;
		}
	}
}
