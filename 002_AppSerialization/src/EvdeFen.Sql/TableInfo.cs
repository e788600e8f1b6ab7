/*
 * Holds the descriptive values of one table or view, set once in the constructor and read back
 * unchanged through the getters; the extra-info list is passed on to ExtraInfoBase.
 */
using System;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// A table or view.
	/// </summary>
	internal class TableInfo : ExtraInfoBase {
		private readonly string catalogName;
		private readonly string schemaName;
		private readonly string tableName;
		/// <summary>
		/// Kept as the caller's text; nothing here checks it against a set of table types.
		/// </summary>
		private readonly string tableType;
		private readonly string properties;
		private readonly string remark;
		private readonly bool isHidden;
		/// <summary>
		/// Takes every value as given, nulls included, with no checks; the base constructor
		/// receives extraInfo before these fields are assigned.
		/// </summary>
		public TableInfo(string catalogName, string schemaName, string tableName, string tableType, string properties, string remark, bool isHidden, IList<string> extraInfo) : base(extraInfo) {
			this.catalogName = catalogName;
			this.schemaName = schemaName;
			this.tableName = tableName;
			this.tableType = tableType;
			this.properties = properties;
			this.remark = remark;
			this.isHidden = isHidden;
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
		public string GetTableType() {
			return tableType;
		}
		public string GetProperties() {
			return properties;
		}
		public string GetRemark() {
			return remark;
		}
		public bool GetIsHidden() {
			return isHidden;
		}
	}
}
