/*
 * Defines metadata tables that a select can be run against. The base class fixes a table's name
 * and column list at construction, and on each call GetRows builds a fresh row list by handing the
 * connection to Fill. Each subclass declares its columns. Where it overrides Fill, it walks the
 * connection's data access (schemas, tables, columns, indexes, procedures) or its per-connection
 * state, and emits rows through Add, which matches values to columns by position. Tables is the
 * shared schema-by-schema walk used by the table, column, key and index tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A virtual sys_* metadata table: its name (Name), its columns (GetColumns) and its rows (GetRows), which it
	/// reads from the connection's metadata through the data access that queries it. Column types
	/// are type codes (16 string, 11 int, 3 bool); sizes come from TypeSizeMapper.
	/// </summary>
	internal abstract class MetadataTable {
		/// <summary>
		/// BoolType takes its number from System.Data.DbType instead of DataTypeEnum, so it reaches
		/// TypeSizeMapper as a bare code like the other two.
		/// </summary>
		protected const int StringType = DataTypeEnum.String;
		protected const int IntType = DataTypeEnum.Integer;
		protected const int BoolType = (int)System.Data.DbType.Boolean;

		/// <summary>
		/// The table's name.
		/// </summary>
		public readonly string Name;
		/// <summary>
		/// Built once in the constructor and returned as-is by GetColumns, so callers share this
		/// array; Add also reads each row's value keys from these column names.
		/// </summary>
		private readonly ColumnInfo[] columns;

		/// <summary>
		/// columnNames and dataTypes are parallel arrays, and columnNames sets the count, so a
		/// shorter dataTypes throws IndexOutOfRangeException. Each column gets its position as
		/// ordinal, empty catalog and schema, the table's name, and a default size from its type
		/// code; the precision is derived from that size.
		/// </summary>
		protected MetadataTable(string name, string[] columnNames, int[] dataTypes) {
			Name = name;
			columns = new ColumnInfo[columnNames.Length];
			for (int i = 0; i < columnNames.Length; i++) {
				int size = TypeSizeMapper.GetDefaultSize(dataTypes[i]);
				columns[i] = new ColumnInfo(i, "", "", name, columnNames[i], dataTypes[i], 0, size, TypeSizeMapper.GetDefaultPrecision(dataTypes[i], size), TypeSizeMapper.GetDefaultScale(dataTypes[i]), false, false, false, true, true, false, false, null, null, (IList<string>)null);
			}
		}

		/// <summary>
		/// The table's columns.
		/// </summary>
		public ColumnInfo[] GetColumns() {
			return columns;
		}

		/// <summary>
		/// The table's rows for a select on it.
		/// </summary>
		public virtual WrappedList<MetadataRow> GetRows(MetadataQueryDataAccess access, SqlQueryStatement query, QueryParameterCollection parameters) {
			WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
			// The data access must return a ConnectionAdapter or the cast throws
			// InvalidCastException; a new list is filled on every call, so rows show the metadata
			// as it is at the time of the select.
			Fill((ConnectionAdapter)access.GetConnection(), rows);
			return rows;
		}

		/// <summary>
		/// Adds the table's rows, read through the connection's data-access chain; a table the
		/// connection records nothing for adds none.
		/// </summary>
		protected virtual void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
		}

		/// <summary>
		/// Adds one row: the values by column position, kept as text.
		/// </summary>
		protected void Add(WrappedList<MetadataRow> rows, params object[] values) {
			// Values map to columns by position: Add(rows, 42, true) sets the first two columns to
			// "42" and "True". Trailing columns stay unset, and more values than columns throws
			// IndexOutOfRangeException.
			MetadataRow row = RowFactory.Create();
			for (int i = 0; i < values.Length; i++) {
				row.SetString(columns[i].GetColumnName(), values[i] == null ? null : Convert.ToString(values[i], CultureInfo.InvariantCulture));
			}
			rows.Add(row);
		}

		/// <summary>
		/// The tables and views of every schema.
		/// </summary>
		protected static WrappedList<TableInfo> Tables(ConnectionAdapter connection) {
			WrappedList<TableInfo> tables = new WrappedList<TableInfo>();
			// Schemas come from the connection's own catalog, and their tables are appended in
			// schema order with one GetTables call per schema; callers then make one more lookup
			// per table returned.
			foreach (SchemaInfo schema in connection.GetDataAccess().GetSchemas(connection.GetCatalogName())) {
				tables.AddRange(connection.GetDataAccess().GetTables(connection.GetCatalogName(), schema.GetSchemaName(), null, null));
			}
			return tables;
		}
	}

	/// <summary>
	/// sys_catalogs: the catalogs.
	/// </summary>
	internal sealed class CatalogsTable : MetadataTable {
		public CatalogsTable()
			: base("sys_catalogs", new string[] { "CatalogName" }, new int[] { StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// The single row is the connection's catalog name; no data-access call is made.
			Add(rows, connection.GetCatalogName());
		}
	}

	/// <summary>
	/// sys_schemas: the schemas of each catalog.
	/// </summary>
	internal sealed class SchemasTable : MetadataTable {
		public SchemasTable()
			: base("sys_schemas", new string[] { "CatalogName", "SchemaName" }, new int[] { StringType, StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// Each row takes the catalog name from the SchemaInfo itself, not from the connection.
			foreach (SchemaInfo schema in connection.GetDataAccess().GetSchemas(connection.GetCatalogName())) {
				Add(rows, schema.GetCatalogName(), schema.GetSchemaName());
			}
		}
	}

	/// <summary>
	/// sys_tables: the tables and views.
	/// </summary>
	internal sealed class TablesTable : MetadataTable {
		public TablesTable()
			: base("sys_tables", new string[] { "CatalogName", "SchemaName", "TableName", "TableType", "Description", "IsHidden" }, new int[] { StringType, StringType, StringType, StringType, StringType, BoolType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// Rows cover every schema's tables through Tables; a boolean IsHidden is stored as
			// "True" or "False" by Add.
			foreach (TableInfo table in Tables(connection)) {
				Add(rows, table.GetCatalogName(), table.GetSchemaName(), table.GetTableName(), table.GetTableType(), table.GetRemark(), table.GetIsHidden());
			}
		}
	}

	/// <summary>
	/// sys_procedures: the procedures.
	/// </summary>
	internal sealed class ProceduresTable : MetadataTable {
		public ProceduresTable()
			: base("sys_procedures", new string[] { "CatalogName", "SchemaName", "ProcedureName", "ProcedureType", "Description" }, new int[] { StringType, StringType, StringType, StringType, StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			foreach (SpInfo procedure in connection.GetDataAccess().GetProcedures(connection.GetCatalogName(), null, null)) {
				Add(rows, procedure.GetCatalogName(), procedure.GetSchemaName(), procedure.GetProcedureName(), procedure.GetProcedureType(), procedure.GetDescription());
			}
		}
	}

	/// <summary>
	/// sys_tablecolumns: the columns of the tables and views.
	/// </summary>
	internal sealed class ColumnsTable : MetadataTable {
		public ColumnsTable()
			: base("sys_tablecolumns", new string[] { "CatalogName", "SchemaName", "TableName", "ColumnName", "DataType", "DataTypeName", "ColumnSize", "Precision", "Scale", "IsNullable", "IsReadonly", "IsKey", "IsAutoIncrement", "Ordinal", "Description" }, new int[] { StringType, StringType, StringType, StringType, IntType, StringType, IntType, IntType, IntType, BoolType, BoolType, BoolType, BoolType, IntType, StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			foreach (TableInfo table in Tables(connection)) {
				// Catalog, schema and table come from the TableInfo being walked rather than from
				// the ColumnInfo, so each row carries the names its lookup used.
				foreach (ColumnInfo column in connection.GetDataAccess().GetColumns(table.GetCatalogName(), table.GetSchemaName(), table.GetTableName())) {
					Add(rows, table.GetCatalogName(), table.GetSchemaName(), table.GetTableName(), column.GetColumnName(), column.GetDataType(), column.GetDataTypeName(), column.GetColumnSize(), column.GetPrecision(), column.GetScale(), column.GetIsNullable(), column.GetIsReadonly(), column.GetIsKey(), column.GetIsAutoIncrement(), column.GetOrdinal(), column.GetDescription());
				}
			}
		}
	}

	/// <summary>
	/// sys_keycolumns: the primary-key columns.
	/// </summary>
	internal sealed class KeyColumnsTable : MetadataTable {
		public KeyColumnsTable()
			: base("sys_keycolumns", new string[] { "CatalogName", "SchemaName", "TableName", "ColumnName", "IsKey", "KeyName", "KeySeq" }, new int[] { StringType, StringType, StringType, StringType, BoolType, StringType, IntType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			foreach (TableInfo table in Tables(connection)) {
				// The key sequence restarts for each table and counts only key columns, in the
				// order GetColumns returns them: columns id (key), name, code (key) give id 1 and
				// code 2. KeyName is always null.
				int seq = 0;
				foreach (ColumnInfo column in connection.GetDataAccess().GetColumns(table.GetCatalogName(), table.GetSchemaName(), table.GetTableName())) {
					if (column.GetIsKey()) {
						Add(rows, table.GetCatalogName(), table.GetSchemaName(), table.GetTableName(), column.GetColumnName(), true, null, ++seq);
					}
				}
			}
		}
	}

	/// <summary>
	/// sys_foreignkeys: the foreign keys.
	/// </summary>
	internal sealed class ForeignKeysTable : MetadataTable {
		/// <summary>
		/// Only the columns are declared; with the base Fill, a select on this table gets no rows.
		/// </summary>
		public ForeignKeysTable()
			: base("sys_foreignkeys", new string[] { "CatalogName", "SchemaName", "TableName", "ColumnName", "ForeignKeyName", "ReferencedCatalogName", "ReferencedSchemaName", "ReferencedTableName", "ReferencedColumnName", "ForeignKeyType" }, new int[] { StringType, StringType, StringType, StringType, StringType, StringType, StringType, StringType, StringType, IntType }) {
		}
	}

	/// <summary>
	/// sys_procedureparameters: the parameters of the procedures.
	/// </summary>
	internal sealed class ProcedureParametersTable : MetadataTable {
		public ProcedureParametersTable()
			: base("sys_procedureparameters", new string[] { "CatalogName", "SchemaName", "ProcedureName", "ParameterName", "ParamType", "DataType", "DataTypeName", "ColumnSize", "Precision", "Scale", "IsNullable", "IsRequired", "Ordinal", "Description" }, new int[] { StringType, StringType, StringType, StringType, IntType, IntType, StringType, IntType, IntType, IntType, BoolType, BoolType, IntType, StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			foreach (SpInfo procedure in connection.GetDataAccess().GetProcedures(connection.GetCatalogName(), null, null)) {
				// Parameters are looked up per procedure with that procedure's own catalog, schema
				// and name, so n procedures cost n + 1 data-access calls; row values come from the
				// SpParameterInfo.
				foreach (SpParameterInfo parameter in connection.GetDataAccess().GetProcedureParameters(procedure.GetCatalogName(), procedure.GetSchemaName(), procedure.GetProcedureName())) {
					Add(rows, parameter.GetCatalogName(), parameter.GetSchemaName(), parameter.GetProcedureName(), parameter.GetParameterName(), parameter.GetParamType(), parameter.GetDataType(), parameter.GetDataTypeName(), parameter.GetColumnSize(), parameter.GetPrecision(), parameter.GetScale(), parameter.GetIsNullable(), parameter.GetIsRequired(), parameter.GetOrdinal(), parameter.GetDescription());
				}
			}
		}
	}

	/// <summary>
	/// sys_indexes: the index columns.
	/// </summary>
	internal sealed class IndexesTable : MetadataTable {
		public IndexesTable()
			: base("sys_indexes", new string[] { "CatalogName", "SchemaName", "TableName", "IndexName", "ColumnName", "IsUnique", "IsPrimary", "Type", "SortOrder", "Ordinal" }, new int[] { StringType, StringType, StringType, StringType, StringType, BoolType, BoolType, IntType, StringType, IntType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			foreach (TableInfo table in Tables(connection)) {
				// Names in each row come from the IndexInfo rather than from the table being
				// walked.
				foreach (IndexInfo index in connection.GetDataAccess().GetIndexes(table.GetCatalogName(), table.GetSchemaName(), table.GetTableName())) {
					Add(rows, index.GetCatalogName(), index.GetSchemaName(), index.GetTableName(), index.GetIndexName(), index.GetColumnName(), index.GetIsUnique(), index.GetIsprimary(), index.GetType(), index.GetSortOrder(), index.GetOrdinal());
				}
			}
		}
	}

	/// <summary>
	/// sys_connection_props: the connection settings with their current values.
	/// </summary>
	internal sealed class ConnectionPropertiesTable : MetadataTable {
		public ConnectionPropertiesTable()
			: base("sys_connection_props", new string[] { "Name", "DisplayName", "Type", "Default", "Values", "Value", "Description", "Required", "Category", "IsSessionProperty", "Sensitivity", "PropertyOrdinal", "CategoryOrdinal", "Condition", "Editor" }, new int[] { StringType, StringType, StringType, StringType, StringType, StringType, StringType, BoolType, StringType, BoolType, StringType, IntType, IntType, StringType, StringType }) {
		}

		/// <summary>
		/// One row per setting of the catalogue (15 slots each), with the connection's value of it.
		/// </summary>
		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			string[] properties = new ConnectionPropertyCatalog().GetConnectionProperties();
			// The catalogue is one flat string array with 15 slots per property. Slots 0–4 fill
			// Name to Values, and the live value from GetConnectionProperty(name) fills Value.
			// Slots 5–12 fill Description to Condition, slot 13 is skipped and slot 14 fills
			// Editor. The second property runs from index 15 (its name) to 29 (its editor); a
			// length that is not a multiple of 15 throws IndexOutOfRangeException on the last
			// group.
			for (int i = 0; i < properties.Length; i += 15) {
				Add(rows, properties[i], properties[i + 1], properties[i + 2], properties[i + 3], properties[i + 4], connection.GetConnectionProperty(properties[i]), properties[i + 5], properties[i + 6], properties[i + 7], properties[i + 8], properties[i + 9], properties[i + 10], properties[i + 11], properties[i + 12], properties[i + 14]);
			}
		}
	}

	/// <summary>
	/// sys_tableTypes: the table and view types.
	/// </summary>
	internal sealed class TableTypesTable : MetadataTable {
		public TableTypesTable()
			: base("sys_tableTypes", new string[] { "TableType" }, new int[] { StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// A fixed pair of rows; nothing is read from the connection.
			Add(rows, "TABLE");
			Add(rows, "VIEW");
		}
	}

	/// <summary>
	/// sys_sqlinfo: the SQL capabilities of the provider.
	/// </summary>
	internal sealed class SqlInfoTable : MetadataTable {
		/// <summary>
		/// Only the columns are declared; with the base Fill, a select here gets no rows.
		/// </summary>
		public SqlInfoTable()
			: base("sys_sqlinfo", new string[] { "Name", "Value" }, new int[] { StringType, StringType }) {
		}
	}

	/// <summary>
	/// sys_querystats: the statistics of the statements run on the connection.
	/// </summary>
	internal sealed class QueryStatsTable : MetadataTable {
		public QueryStatsTable()
			: base("sys_querystats", new string[] { "QueryId", "Query", "RowsAffected", "Runtime", "ExecutionTime", "Success", "Error" }, new int[] { StringType, StringType, IntType, IntType, StringType, BoolType, StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// Locking QueryStats keeps code that locks the same object from changing it
			// mid-enumeration. Each entry is an object[] passed straight as Add's params array, so
			// its elements fill QueryId through Error by position, and an entry longer than seven
			// throws.
			lock (connection.QueryStats) {
				foreach (object[] stats in connection.QueryStats) {
					Add(rows, stats);
				}
			}
		}
	}

	/// <summary>
	/// sys_syncstatus: the synchronisation state of the tables.
	/// </summary>
	internal sealed class SyncStatusTable : MetadataTable {
		/// <summary>
		/// Only the columns are declared; with the base Fill, this table yields no rows.
		/// </summary>
		public SyncStatusTable()
			: base("sys_syncstatus", new string[] { "CatalogName", "SchemaName", "TableName", "Status", "LastSyncTime", "RowsSynced", "Error" }, new int[] { StringType, StringType, StringType, StringType, StringType, IntType, StringType }) {
		}
	}

	/// <summary>
	/// sys_identity: the ids the last insert produced.
	/// </summary>
	internal sealed class IdentityTable : MetadataTable {
		public IdentityTable()
			: base("sys_identity", new string[] { "Id", "Batch", "Operation", "Message" }, new int[] { StringType, StringType, StringType, StringType }) {
		}

		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// One row per id in LastInsertIds, with Operation fixed to "INSERT" and Batch and
			// Message null.
			foreach (string id in connection.LastInsertIds) {
				Add(rows, id, null, "INSERT", null);
			}
		}
	}

	/// <summary>
	/// sys_options: the options of the connection.
	/// </summary>
	internal sealed class OptionsTable : MetadataTable {
		public OptionsTable()
			: base("sys_options", new string[] { "Name", "Value", "Description" }, new int[] { StringType, StringType, StringType }) {
		}

		/// <summary>
		/// The database options (DbOptions) with the connection's value of each.
		/// </summary>
		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// The option list is fixed at eight names; Description stays null for each.
			foreach (string option in new string[] { DbOptions.SupportsMultipleCatalogs, DbOptions.SupportsMultipleSchemas, DbOptions.QueryFullMetadata, DbOptions.AllowListExtraColumns, DbOptions.SourceResolvesFunctions, DbOptions.SourceResolvesAliases, DbOptions.SourceDatetimeStringFormat, DbOptions.ParallelPageProviderQueueSize }) {
				Add(rows, option, connection.GetOption(option, null), null);
			}
		}
	}

	/// <summary>
	/// sys_information: the provider and its data source.
	/// </summary>
	internal sealed class InformationTable : MetadataTable {
		public InformationTable()
			: base("sys_information", new string[] { "Product", "Version", "Datasource", "NodeId", "Location", "Environment" }, new int[] { StringType, StringType, StringType, StringType, StringType, StringType }) {
		}

		/// <summary>
		/// One row: the catalog, the server's version (buildInfo), the server, its node and the database.
		/// </summary>
		protected override void Fill(ConnectionAdapter connection, WrappedList<MetadataRow> rows) {
			// Builds a command document: type codes 3 and 16 are BSON's embedded document and
			// 32-bit integer, giving { buildInfo: 1 }. It is run against the admin database, one
			// server round trip per fill.
			BsonElement command = WireProtocol.Element(null, 3, null);
			command.AddChild(WireProtocol.Element("buildInfo", 16, 1));
			object version = connection.GetContext().RunCommand("admin", command).FindChildByName("version").Value;
			string server = connection.GetConnectionProperty("Server");
			// NodeId joins Server and Port with a colon, so "db1" and "27017" give "db1:27017";
			// Environment is the OS version of the machine running this process, not of the
			// server.
			Add(rows, connection.GetCatalogName(), version, server, server + ":" + connection.GetConnectionProperty("Port"), connection.GetConnectionProperty("Database"), Environment.OSVersion.VersionString);
		}
	}
}
