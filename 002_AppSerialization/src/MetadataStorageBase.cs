/*
 * Declares the cache contract behind a caching data access. Every metadata kind except
 * capabilities has a Get/Save pair. Each Get takes the same key arguments as its Save, so a saved
 * array is looked up by catalog, schema, object name and, for tables, the type filter.
 */
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A metadata cache as CachingDataAccess uses it: each Get* gives null when nothing is cached.
	/// </summary>
	internal interface MetadataStorageBase {
		/// <summary>
		/// Capabilities come back as a plain long, with no Save and no null value to signal a miss.
		/// </summary>
		long GetCapabilities();
		CatalogInfo[] GetCatalogs();
		void SaveCatalogs(CatalogInfo[] catalogs);
		SchemaInfo[] GetSchemas(string catalog);
		void SaveSchemas(string catalog, SchemaInfo[] schemas);
		TableInfo[] GetTables(string catalog, string schema, string table, string[] types);
		void SaveTables(string catalog, string schema, string table, string[] types, TableInfo[] tables);
		ColumnInfo[] GetColumns(string catalog, string schema, string table);
		void SaveColumns(string catalog, string schema, string table, ColumnInfo[] columns);
		IndexInfo[] GetIndexes(string catalog, string schema, string table);
		void SaveIndexes(string catalog, string schema, string table, IndexInfo[] indexes);
		SpInfo[] GetProcedures(string catalog, string schema, string procedure);
		void SaveProcedures(string catalog, string schema, string procedure, SpInfo[] procedures);
		SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure);
		void SaveProcedureParameters(string catalog, string schema, string procedure, SpParameterInfo[] parameters);
	}
}
