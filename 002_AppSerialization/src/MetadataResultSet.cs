using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The result of a select on a sys_* table: the rows of the table, filtered and projected by
	/// the select; its columns are typed through the per-table column map set by SetTables.
	/// </summary>
	internal sealed class MetadataResultSet : IResultSet {
		private readonly ConnectionAdapter connection;
		private readonly SqlQueryStatement query;
		private readonly WrappedList<MetadataRow> rows;
		private readonly QueryParameterCollection parameters;
		private NameTableMap<string, ColumnTable> tables;
		private QueryExecutor executor;

		public MetadataResultSet(ConnectionAdapter connection, SqlQueryStatement query, WrappedList<MetadataRow> rows, QueryParameterCollection parameters = null) {
			this.connection = connection;
			this.query = query;
			this.rows = rows;
			this.parameters = parameters;
		}

		/// <summary>
		/// Sets the column metadata of the tables the select reads, keyed by lower-cased name.
		/// </summary>
		public void SetTables(NameTableMap<string, ColumnTable> tables) {
			this.tables = tables;
		}

		/// <summary>
		/// The select run over the table's rows: QueryExecutor applies the WHERE, evaluates the
		/// select's columns and types them through ColumnInfoResolver; a '*' stands for the
		/// table's columns.
		/// </summary>
		private QueryExecutor Executor() {
			if (executor == null) {
				ColumnInfo[] columns = tables.Get(query.GetTableName().ToLower()).GetColumns();
				SqlQueryStatement select = (SqlQueryStatement)query.Clone();
				select.SetColumns(QueryRewriter.ExpandWildcard(select.GetColumns(), columns));
				IResultSet source = new TypedRows(columns, rows);
				executor = new QueryExecutor(connection, select, source, parameters);
				executor.SetSourceMetadata(new MetadataWrapper(columns));
				executor.Execute();
			}
			return executor;
		}

		public bool Next() {
			return Executor().Next();
		}

		public object GetValue(int index) {
			return Executor().GetValue(index);
		}

		public object GetValue(int index, int dataType) {
			return Executor().GetValue(index, dataType);
		}

		public ColumnInfo[] GetMetadata() {
			return Executor().GetMetadata();
		}

		public void Close() {
			rows.Clear();
		}

		/// <summary>
		/// The table's rows as a source: each value typed as its column (int, bool, else text).
		/// </summary>
		private sealed class TypedRows : IResultSet {
			private readonly ColumnInfo[] columns;
			private readonly WrappedList<MetadataRow> rows;
			private int position = -1;

			public TypedRows(ColumnInfo[] columns, WrappedList<MetadataRow> rows) {
				this.columns = columns;
				this.rows = rows;
			}

			public bool Next() {
				return ++position < rows.GetItemCount();
			}

			public object GetValue(int index) {
				string text = rows.GetItemAt(position).GetString(columns[index].GetColumnName());
				if (text == null) {
					return null;
				}
				switch (columns[index].GetDataType()) {
					case (int)System.Data.DbType.Int32: return DataConvert.ToInt(text, 0);
					case (int)System.Data.DbType.Boolean: return DataConvert.ToBoolean(text, false);
					default: return text;
				}
			}

			public object GetValue(int index, int dataType) {
				return GetValue(index);
			}

			public ColumnInfo[] GetMetadata() {
				return columns;
			}

			public void Close() {
			}
		}
	}
}
