using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The mapping of a table onto a child table of a collection (an array flattened into rows with
	/// P_id and _index). Find gives null when the table has no mapping.
	/// </summary>
	internal sealed class TableLookup {
		public static TableLookup Find(SqlTable table, IDataConnection connection) {
			throw new NotImplementedException("issue 8: table lookup of a collection's child table");
		}
	}

	/// <summary>
	/// The columns of a table found by TableLookup.
	/// </summary>
	internal sealed class TableLookupMetadataProvider : DataTypeMapper {
		public TableLookupMetadataProvider(DataContext context, string catalog) : base(context, catalog) {
		}
		protected internal override ColumnInfo[] GetColumns(string catalog, string tableName) {
			throw new NotImplementedException("issue 8: columns of a table-lookup table");
		}
		protected internal override ColumnInfo[] GetColumnsForStatement(string catalog, object statement) {
			throw new NotImplementedException("issue 8: columns of a table-lookup table");
		}
	}
}
