using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The columns of a SELECT run as a server cursor (FindCursorCommand): those named, or all the
	/// collection's for *. The collection is sampled as MetadataProvider2 does (RowScanDepth).
	/// </summary>
	internal sealed class CursorMetadataProvider : DataTypeMapper {
		public CursorMetadataProvider(IDataConnection connection, DataContext context, string catalog) : base(context, catalog) {
		}
		protected internal override ColumnInfo[] GetColumns(string database, string collection) {
			return new MetadataProvider2(context, catalogName).GetColumns(database, collection);
		}
		protected internal override ColumnInfo[] GetColumnsForStatement(string database, object statement) {
			return StatementColumns(this, database, (SqlStatement)statement);
		}

		/// <summary>
		/// The result columns of a statement, the collection's sampled columns giving their types:
		/// a named column under its alias (a column no document has is text), * as every sampled
		/// column. The statement's * is replaced by those columns, so that its rows are read by
		/// their paths.
		/// </summary>
		internal static ColumnInfo[] StatementColumns(DataTypeMapper sampler, string database, SqlStatement statement) {
			ColumnTable sampled = new ColumnTable(sampler.GetColumns(database, statement.GetTableName()));
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			List<ColumnInfo> infos = new List<ColumnInfo>();
			for (int i = 0; i < statement.GetColumns().Size(); i++) {
				SqlColumn column = statement.GetColumns().Get(i);
				if (column is SqlWildcardColumn) {
					for (int j = 0; j < sampled.GetCount(); j++) {
						infos.Add(sampled.GetColumn(j));
						columns.Add(new SqlGeneralColumn(sampled.GetColumnName(j)));
					}
					continue;
				}
				ColumnInfo info = sampled.FindColumn(column.GetColumnName());
				string name = column.HasAlias() ? column.GetAlias() : column.GetColumnName();
				infos.Add(info != null ? QueryHelpers.CreateMetaInfo(infos.Count, info, name) : new ColumnInfo(name, DataTypeEnum.String, 2000));
				columns.Add(column);
			}
			statement.SetColumns(columns);
			return infos.ToArray();
		}
	}

	/// <summary>
	/// The same for FindCursorSimpleCommand, which reads the first batch only: the collection is
	/// sampled from one batch.
	/// </summary>
	internal sealed class SimpleCursorMetadataProvider : DataTypeMapper {
		public SimpleCursorMetadataProvider(IDataConnection connection, DataContext context, string catalog) : base(context, catalog) {
		}
		protected internal override ColumnInfo[] GetColumns(string database, string collection) {
			return new DefaultMetadataProvider(context, catalogName).GetColumns(database, collection);
		}
		protected internal override ColumnInfo[] GetColumnsForStatement(string database, object statement) {
			return CursorMetadataProvider.StatementColumns(this, database, (SqlStatement)statement);
		}
	}
}
