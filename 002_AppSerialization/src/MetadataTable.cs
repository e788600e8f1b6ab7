using System;
using System.Collections.Generic;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A virtual sys_* metadata table: its name (K), its columns (J) and its rows (xq), which it
	/// reads from the connection's metadata through the data access that queries it. Column types
	/// are type codes (16 string, 11 int, 3 bool); sizes come from TypeSizeMapper.
	/// </summary>
	internal abstract class MetadataTable {
		protected const int S = 16;
		protected const int I = 11;
		protected const int B = 3;

		/// <summary>
		/// The table's name.
		/// </summary>
		public readonly string K;
		private readonly ColumnInfo[] columns;

		protected MetadataTable(string name, string[] columnNames, int[] dataTypes) {
			K = name;
			columns = new ColumnInfo[columnNames.Length];
			for (int i = 0; i < columnNames.Length; i++) {
				int size = TypeSizeMapper.v(dataTypes[i]);
				columns[i] = new ColumnInfo(i, "", "", name, columnNames[i], dataTypes[i], 0, size, TypeSizeMapper.S(dataTypes[i], size), TypeSizeMapper.X(dataTypes[i]), false, false, false, true, true, false, false, null, null, (IList<string>)null);
			}
		}

		/// <summary>
		/// The table's columns.
		/// </summary>
		public ColumnInfo[] J() {
			return columns;
		}

		/// <summary>
		/// The table's rows for a select on it.
		/// </summary>
		public virtual WrappedList<MetadataRow> xq(MetadataQueryDataAccess access, SqlQueryStatement query, QueryParameterCollection parameters) {
			throw new NotImplementedException("issue 11: rows of " + K);
		}
	}

	/// <summary>
	/// sys_catalogs: the catalogs.
	/// </summary>
	internal sealed class CatalogsTable : MetadataTable {
		public CatalogsTable()
			: base("sys_catalogs", new string[] { "CatalogName" }, new int[] { S }) {
		}
	}

	/// <summary>
	/// sys_schemas: the schemas of each catalog.
	/// </summary>
	internal sealed class SchemasTable : MetadataTable {
		public SchemasTable()
			: base("sys_schemas", new string[] { "CatalogName", "SchemaName" }, new int[] { S, S }) {
		}
	}

	/// <summary>
	/// sys_tables: the tables and views.
	/// </summary>
	internal sealed class TablesTable : MetadataTable {
		public TablesTable()
			: base("sys_tables", new string[] { "CatalogName", "SchemaName", "TableName", "TableType", "Description", "IsHidden" }, new int[] { S, S, S, S, S, B }) {
		}
	}

	/// <summary>
	/// sys_procedures: the procedures.
	/// </summary>
	internal sealed class ProceduresTable : MetadataTable {
		public ProceduresTable()
			: base("sys_procedures", new string[] { "CatalogName", "SchemaName", "ProcedureName", "ProcedureType", "Description" }, new int[] { S, S, S, S, S }) {
		}
	}

	/// <summary>
	/// sys_tablecolumns: the columns of the tables and views.
	/// </summary>
	internal sealed class ColumnsTable : MetadataTable {
		public ColumnsTable()
			: base("sys_tablecolumns", new string[] { "CatalogName", "SchemaName", "TableName", "ColumnName", "DataType", "DataTypeName", "ColumnSize", "Precision", "Scale", "IsNullable", "IsReadonly", "IsKey", "IsAutoIncrement", "Ordinal", "Description" }, new int[] { S, S, S, S, I, S, I, I, I, B, B, B, B, I, S }) {
		}
	}

	/// <summary>
	/// sys_keycolumns: the primary-key columns.
	/// </summary>
	internal sealed class KeyColumnsTable : MetadataTable {
		public KeyColumnsTable()
			: base("sys_keycolumns", new string[] { "CatalogName", "SchemaName", "TableName", "ColumnName", "IsKey", "KeyName", "KeySeq" }, new int[] { S, S, S, S, B, S, I }) {
		}
	}

	/// <summary>
	/// sys_foreignkeys: the foreign keys.
	/// </summary>
	internal sealed class ForeignKeysTable : MetadataTable {
		public ForeignKeysTable()
			: base("sys_foreignkeys", new string[] { "CatalogName", "SchemaName", "TableName", "ColumnName", "ForeignKeyName", "ReferencedCatalogName", "ReferencedSchemaName", "ReferencedTableName", "ReferencedColumnName", "ForeignKeyType" }, new int[] { S, S, S, S, S, S, S, S, S, I }) {
		}
	}

	/// <summary>
	/// sys_procedureparameters: the parameters of the procedures.
	/// </summary>
	internal sealed class ProcedureParametersTable : MetadataTable {
		public ProcedureParametersTable()
			: base("sys_procedureparameters", new string[] { "CatalogName", "SchemaName", "ProcedureName", "ParameterName", "ParamType", "DataType", "DataTypeName", "ColumnSize", "Precision", "Scale", "IsNullable", "IsRequired", "Ordinal", "Description" }, new int[] { S, S, S, S, I, I, S, I, I, I, B, B, I, S }) {
		}
	}

	/// <summary>
	/// sys_indexes: the index columns.
	/// </summary>
	internal sealed class IndexesTable : MetadataTable {
		public IndexesTable()
			: base("sys_indexes", new string[] { "CatalogName", "SchemaName", "TableName", "IndexName", "ColumnName", "IsUnique", "IsPrimary", "Type", "SortOrder", "Ordinal" }, new int[] { S, S, S, S, S, B, B, I, S, I }) {
		}
	}

	/// <summary>
	/// sys_connection_props: the connection settings with their current values.
	/// </summary>
	internal sealed class ConnectionPropertiesTable : MetadataTable {
		public ConnectionPropertiesTable()
			: base("sys_connection_props", new string[] { "Name", "DisplayName", "Type", "Default", "Values", "Value", "Description", "Required", "Category", "IsSessionProperty", "Sensitivity", "PropertyOrdinal", "CategoryOrdinal", "Condition", "Editor" }, new int[] { S, S, S, S, S, S, S, B, S, B, S, I, I, S, S }) {
		}
	}

	/// <summary>
	/// sys_tableTypes: the table and view types.
	/// </summary>
	internal sealed class TableTypesTable : MetadataTable {
		public TableTypesTable()
			: base("sys_tableTypes", new string[] { "TableType" }, new int[] { S }) {
		}
	}

	/// <summary>
	/// sys_sqlinfo: the SQL capabilities of the provider.
	/// </summary>
	internal sealed class SqlInfoTable : MetadataTable {
		public SqlInfoTable()
			: base("sys_sqlinfo", new string[] { "Name", "Value" }, new int[] { S, S }) {
		}
	}

	/// <summary>
	/// sys_querystats: the statistics of the statements run on the connection.
	/// </summary>
	internal sealed class QueryStatsTable : MetadataTable {
		public QueryStatsTable()
			: base("sys_querystats", new string[] { "QueryId", "Query", "RowsAffected", "Runtime", "ExecutionTime", "Success", "Error" }, new int[] { S, S, I, I, S, B, S }) {
		}
	}

	/// <summary>
	/// sys_syncstatus: the synchronisation state of the tables.
	/// </summary>
	internal sealed class SyncStatusTable : MetadataTable {
		public SyncStatusTable()
			: base("sys_syncstatus", new string[] { "CatalogName", "SchemaName", "TableName", "Status", "LastSyncTime", "RowsSynced", "Error" }, new int[] { S, S, S, S, S, I, S }) {
		}
	}

	/// <summary>
	/// sys_identity: the ids the last insert produced.
	/// </summary>
	internal sealed class IdentityTable : MetadataTable {
		public IdentityTable()
			: base("sys_identity", new string[] { "Id", "Batch", "Operation", "Message" }, new int[] { S, S, S, S }) {
		}
	}

	/// <summary>
	/// sys_options: the options of the connection.
	/// </summary>
	internal sealed class OptionsTable : MetadataTable {
		public OptionsTable()
			: base("sys_options", new string[] { "Name", "Value", "Description" }, new int[] { S, S, S }) {
		}
	}

	/// <summary>
	/// sys_information: the provider and its data source.
	/// </summary>
	internal sealed class InformationTable : MetadataTable {
		public InformationTable()
			: base("sys_information", new string[] { "Product", "Version", "Datasource", "NodeId", "Location", "Environment" }, new int[] { S, S, S, S, S, S }) {
		}
	}
}
