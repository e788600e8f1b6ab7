using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The result of a select on a sys_* table: the rows of the table, filtered and projected by
	/// the select; its columns are typed through the per-table column map set by bx.
	/// </summary>
	internal sealed class MetadataResultSet : IResultSet {
		private readonly ConnectionAdapter connection;
		private readonly SqlQueryStatement query;
		private readonly WrappedList<MetadataRow> rows;
		private NameTableMap<string, ColumnTable> tables;

		public MetadataResultSet(ConnectionAdapter connection, SqlQueryStatement query, WrappedList<MetadataRow> rows) {
			this.connection = connection;
			this.query = query;
			this.rows = rows;
		}

		/// <summary>
		/// Sets the column metadata of the tables the select reads, keyed by lower-cased name.
		/// </summary>
		public void bx(NameTableMap<string, ColumnTable> tables) {
			this.tables = tables;
		}

		public bool Next() {
			throw new NotImplementedException("issue 11: rows of a select on a sys_* table");
		}

		public object GetValue(int index) {
			throw new NotImplementedException("issue 11: values of a select on a sys_* table");
		}

		public object GetValue(int index, int dataType) {
			throw new NotImplementedException("issue 11: values of a select on a sys_* table");
		}

		public ColumnInfo[] GetMetadata() {
			throw new NotImplementedException("issue 11: columns of a select on a sys_* table");
		}

		public void Close() {
			rows.Clear();
		}
	}
}
