using System;
using System.Collections;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// A catalog (database) as listed by the metadata calls.
	/// </summary>
	internal class CatalogInfo : ExtraInfoBase {
		private readonly string catalogName;
		public CatalogInfo(string catalogName, IList<string> extraInfo) : base(extraInfo) {
			this.catalogName = catalogName;
		}
		public string GetCatalogName() {
			return catalogName;
		}
	}

	/// <summary>
	/// A schema within a catalog.
	/// </summary>
	internal class SchemaInfo : ExtraInfoBase {
		private readonly string catalogName;
		private readonly string schemaName;
		public SchemaInfo(string catalogName, string schemaName, Hashtable extraInfo) : base(extraInfo) {
			this.catalogName = catalogName;
			this.schemaName = schemaName;
		}
		public string GetCatalogName() {
			return catalogName;
		}
		public string GetSchemaName() {
			return schemaName;
		}
	}
}
