/*
 * Holds the metadata of a table or result column. Every constructor funnels into Init, which is
 * the only place the private fields are set. The shorter constructors reuse the table name as the
 * alias and the column name as the query name, and store 0 as the binary data type. dataTypeName
 * is left to be assigned after construction. MetaInfo re-labels an existing column for a query
 * result through CreateFrom, which copies the source's settings and uses InfoUtilities to build a
 * fresh extra-info table from the source's names and values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// A column of a table or of a result. The constructors without a table alias or a query name
	/// take the table name and the column name for them.
	/// </summary>
	internal class ColumnInfo : ExtraInfoBase {
		private int ordinal;
		private string catalogName;
		private string schemaName;
		private string tableName;
		/// <summary>
		/// Equal to tableName unless the full constructor, or MetaInfo, supplies a separate alias.
		/// </summary>
		private string tableAlias;
		private string columnName;
		/// <summary>
		/// Equal to columnName unless the full constructor supplies an alias such as the AS name of
		/// a result column.
		/// </summary>
		private string queryName;
		/// <summary>
		/// A numeric type code from the mappers; for example, DefaultMetadataProvider turns BSON
		/// double (1) into 8 and int (16) into DataTypeEnum.Integer.
		/// </summary>
		private int dataType;
		/// <summary>
		/// Stays 0 for every constructor that lacks this parameter.
		/// </summary>
		private int binaryDataType;
		private int columnSize;
		private int precision;
		private int scale;
		private bool isDbGenerated;
		private bool isOwnedByDb;
		private bool isHidden;
		private bool isNullable;
		private bool isReadonly;
		private bool isKey;
		private bool isAutoIncrement;
		private string description;
		private string reference;
		/// <summary>
		/// The source's own type name; set by ColumnInfoFactory.
		/// </summary>
		internal string dataTypeName;
		/// <summary>
		/// A bare column with no catalog, schema or table, precision and scale 0, and nullable set
		/// to true; all its flags other than nullable are false.
		/// </summary>
		public ColumnInfo(string columnName, int dataType, int columnSize) : base((Hashtable) null) {
			Init(0, null, null, null, null, columnName, columnName, dataType, 0, columnSize, 0, 0, false, false, false, true, false, false, false, null, null);
		}
		/// <summary>
		/// The 19-argument form with no binaryDataType. DefaultMetadataProvider calls it with
		/// isNullable set to the inverse of isKey, so "_id" comes out as a non-nullable key.
		/// </summary>
		public ColumnInfo(int ordinal, string catalogName, string schemaName, string tableName, string columnName, int dataType, int columnSize, int precision, int scale, bool isDbGenerated, bool isOwnedByDb, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, Hashtable extraInfo) : base(extraInfo) {
			Init(ordinal, catalogName, schemaName, tableName, tableName, columnName, columnName, dataType, 0, columnSize, precision, scale, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference);
		}
		/// <summary>
		/// This overload and the next differ only in the type of their last parameter. A caller
		/// passing a bare null as the last of 20 arguments must cast it, as in (Hashtable)null, or
		/// the call is ambiguous.
		/// </summary>
		public ColumnInfo(int ordinal, string catalogName, string schemaName, string tableName, string columnName, int dataType, int binaryDataType, int columnSize, int precision, int scale, bool isDbGenerated, bool isOwnedByDb, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, IList<string> extraInfo) : base(extraInfo) {
			Init(ordinal, catalogName, schemaName, tableName, tableName, columnName, columnName, dataType, binaryDataType, columnSize, precision, scale, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference);
		}
		/// <summary>
		/// Same as the previous constructor, but the extra info is given as a Hashtable of
		/// name/value pairs rather than a list.
		/// </summary>
		public ColumnInfo(int ordinal, string catalogName, string schemaName, string tableName, string columnName, int dataType, int binaryDataType, int columnSize, int precision, int scale, bool isDbGenerated, bool isOwnedByDb, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, Hashtable extraInfo) : base(extraInfo) {
			Init(ordinal, catalogName, schemaName, tableName, tableName, columnName, columnName, dataType, binaryDataType, columnSize, precision, scale, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference);
		}
		/// <summary>
		/// The only constructor whose table alias and query name can differ from the table and
		/// column names.
		/// </summary>
		public ColumnInfo(int ordinal, string catalogName, string schemaName, string tableName, string tableAlias, string columnName, string queryName, int dataType, int binaryDataType, int columnSize, int precision, int scale, bool isDbGenerated, bool isOwnedByDb, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, Hashtable extraInfo) : base(extraInfo) {
			Init(ordinal, catalogName, schemaName, tableName, tableAlias, columnName, queryName, dataType, binaryDataType, columnSize, precision, scale, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference);
		}
		/// <summary>
		/// Takes its arguments in the same order as the full constructor. It never touches
		/// dataTypeName, so that field keeps whatever value it already holds.
		/// </summary>
		private void Init(int ordinal, string catalogName, string schemaName, string tableName, string tableAlias, string columnName, string queryName, int dataType, int binaryDataType, int columnSize, int precision, int scale, bool isDbGenerated, bool isOwnedByDb, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference) {
			this.ordinal = ordinal;
			this.catalogName = catalogName;
			this.schemaName = schemaName;
			this.tableName = tableName;
			this.tableAlias = tableAlias;
			this.columnName = columnName;
			this.queryName = queryName;
			this.dataType = dataType;
			this.binaryDataType = binaryDataType;
			this.columnSize = columnSize;
			this.precision = precision;
			this.scale = scale;
			this.isDbGenerated = isDbGenerated;
			this.isOwnedByDb = isOwnedByDb;
			this.isHidden = isHidden;
			this.isNullable = isNullable;
			this.isReadonly = isReadonly;
			this.isKey = isKey;
			this.isAutoIncrement = isAutoIncrement;
			this.description = description;
			this.reference = reference;
		}
		public int GetOrdinal() {
			return ordinal;
		}
		public string GetCatalogName() {
			return catalogName;
		}
		public string GetSchemaName() {
			return schemaName;
		}
		public string GetTableName() {
			return tableName;
		}
		public string GetTableAlias() {
			return tableAlias;
		}
		public string GetColumnName() {
			return columnName;
		}
		/// <summary>
		/// The name the column has in a result (its alias).
		/// </summary>
		public string GetQueryName() {
			return queryName;
		}
		public int GetDataType() {
			return dataType;
		}
		public int GetBinaryDataType() {
			return binaryDataType;
		}
		public int GetColumnSize() {
			return columnSize;
		}
		public int GetPrecision() {
			return precision;
		}
		public int GetScale() {
			return scale;
		}
		public bool GetIsDbGenerated() {
			return isDbGenerated;
		}
		public bool GetIsOwnedByDB() {
			return isOwnedByDb;
		}
		public bool GetIsHidden() {
			return isHidden;
		}
		public bool GetIsNullable() {
			return isNullable;
		}
		public bool GetIsReadonly() {
			return isReadonly;
		}
		public bool GetIsKey() {
			return isKey;
		}
		public bool GetIsAutoIncrement() {
			return isAutoIncrement;
		}
		public string GetDescription() {
			return description;
		}
		public string GetReference() {
			return reference;
		}
		/// <summary>
		/// Null unless dataTypeName was assigned after construction, as DefaultMetadataProvider
		/// does with its BSON type names such as "objectId".
		/// </summary>
		public string GetDataTypeName() {
			return dataTypeName;
		}
	}

	/// <summary>
	/// A result column: a ColumnInfo under the names a query gives it.
	/// </summary>
	internal class MetaInfo : ColumnInfo {
		/// <summary>
		/// Passes every argument straight to the full ColumnInfo constructor, so alias and query
		/// name are kept as given.
		/// </summary>
		public MetaInfo(int ordinal, string catalogName, string schemaName, string tableName, string tableAlias, string columnName, string queryName, int dataType, int binaryDataType, int columnSize, int precision, int scale, bool isDbGenerated, bool isOwnedByDb, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, Hashtable extraInfo)
				: base(ordinal, catalogName, schemaName, tableName, tableAlias, columnName, queryName, dataType, binaryDataType, columnSize, precision, scale, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference, extraInfo) {
		}
		/// <summary>
		/// Copies source under the given ordinal and names.
		/// </summary>
		public static MetaInfo CreateFrom(int ordinal, string tableName, string tableAlias, string columnName, string queryName, ColumnInfo source) {
			// Everything except the ordinal and the four names comes from source, including its
			// key, nullable and generated flags. For example, CreateFrom(2, "t", "a", "x", "y",
			// col) yields ordinal 2, table "t", alias "a", column "x" and query name "y", with
			// col's type and size.
			return new MetaInfo(ordinal, source.GetCatalogName(), source.GetSchemaName(), tableName, tableAlias, columnName, queryName, source.GetDataType(), source.GetBinaryDataType(),
					source.GetColumnSize(), source.GetPrecision(), source.GetScale(), source.GetIsDbGenerated(), source.GetIsOwnedByDB(), source.GetIsHidden(), source.GetIsNullable(),
					source.GetIsReadonly(), source.GetIsKey(), source.GetIsAutoIncrement(), source.GetDescription(), source.GetReference(), InfoUtilities.CloneExtraInfo(source));
		}
	}

	/// <summary>
	/// Helpers for copying ColumnInfo data.
	/// </summary>
	internal static class InfoUtilities {
		/// <summary>
		/// A new name -> value table of the column's extra info.
		/// </summary>
		public static Hashtable CloneExtraInfo(ColumnInfo column) {
			// A new table is built on each call, so entries added to it are not added to any table
			// the source holds.
			Hashtable table = new Hashtable();
			// One entry per listed name. A name listed twice ends with the value from its last
			// listing, because the indexer overwrites. A column with no names gives an empty
			// table, not null.
			foreach (string name in column.ListExtraInfoNames()) {
				table[name] = column.GetExtraInfo(name);
			}
			return table;
		}
	}
}
