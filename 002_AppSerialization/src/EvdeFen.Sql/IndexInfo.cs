/*
 * Holds one index entry as a read-only record, as returned by IDataAccess.GetIndexes. Each record
 * pairs an index with one of its columns and that column's ordinal. ExtraInfoBase converts the
 * named extra values from a Hashtable, turning keys and non-null values to strings. ForeignKeyInfo
 * is the record type GetForeignKeys returns.
 */
using System;
using System.Collections;

namespace EvdeFen.Sql {
	/// <summary>
	/// One column of an index.
	/// </summary>
	internal class IndexInfo : ExtraInfoBase {
		private readonly string catalogName;
		private readonly string schemaName;
		private readonly string tableName;
		private readonly string indexName;
		private readonly string columnName;
		private readonly bool isUnique;
		private readonly bool isPrimary;
		private readonly int type;
		private readonly string sortOrder;
		private readonly int ordinal;
		/// <summary>
		/// base(extraInfo) runs before these fields are set, and a null Hashtable leaves the record
		/// with no extra info names; every other argument is stored as given, with no checks.
		/// </summary>
		public IndexInfo(string catalogName, string schemaName, string tableName, string indexName, string columnName, bool isUnique, bool isPrimary, int type, string sortOrder, int ordinal, Hashtable extraInfo) : base(extraInfo) {
			this.catalogName = catalogName;
			this.schemaName = schemaName;
			this.tableName = tableName;
			this.indexName = indexName;
			this.columnName = columnName;
			this.isUnique = isUnique;
			this.isPrimary = isPrimary;
			this.type = type;
			this.sortOrder = sortOrder;
			this.ordinal = ordinal;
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
		public string GetIndexName() {
			return indexName;
		}
		public string GetColumnName() {
			return columnName;
		}
		public bool GetIsUnique() {
			return isUnique;
		}
		public bool GetIsprimary() {
			return isPrimary;
		}
		/// <summary>
		/// The index type code; hides object.GetType().
		/// </summary>
		public new int GetType() {
			// This hides object.GetType() and does not override it, so a call through an object or
			// ExtraInfoBase reference still returns the runtime Type, not this code.
			return type;
		}
		public string GetSortOrder() {
			return sortOrder;
		}
		public int GetOrdinal() {
			return ordinal;
		}
	}

	/// <summary>
	/// A foreign key, as returned by IDataAccess.GetForeignKeys.
	/// </summary>
	internal class ForeignKeyInfo {
	}
}
