using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The connection's side of the metadata cache: the cache key of the connection and the cache store.
	/// </summary>
	internal partial class ConnectionAdapter {
		private static string[] catalogue;

		/// <summary>
		/// The base of the metadata cache key of the connection: the properties of its connection
		/// string in name order, those left out of the key (IsSensitiveProperty) excepted.
		/// </summary>
		public string GetCacheKeyBase() {
			List<string> names = new List<string>(properties.Keys);
			names.Sort(StringComparer.OrdinalIgnoreCase);
			StringBuilder key = new StringBuilder();
			foreach (string name in names) {
				if (!IsSensitiveProperty(name)) {
					key.Append(name).Append('=').Append(properties[name]).Append(';');
				}
			}
			return key.ToString();
		}

		/// <summary>True for a property of the OAuth sign-in (its catalogue category is OAuth).</summary>
		public bool IsOAuthProperty(string name) {
			return DataConvert.EqualsIgnoreCase("OAuth", CatalogueSlot(name, 7));
		}

		/// <summary>True for a property left out of the cache key: a password or a sensitive value.</summary>
		public bool IsSensitiveProperty(string name) {
			string marker = CatalogueSlot(name, 9);
			return DataConvert.EqualsIgnoreCase("PASSWORD", marker) || DataConvert.EqualsIgnoreCase("SENSITIVE", marker);
		}

		/// <summary>
		/// The connection to the metadata cache store: the SQLite database of the CacheConnection
		/// connection string, else the file metadata.db in the CacheLocation folder.
		/// </summary>
		public MetadataConnection CreateCacheConnection(bool create) {
			string cache = GetConnectionProperty("CacheConnection");
			if (DataConvert.IsNullOrEmpty(cache)) {
				cache = "Data Source=" + Path.Combine(GetConnectionProperty("CacheLocation"), "metadata.db");
			}
			return new SqliteMetadataConnection(cache);
		}

		/// <summary>A slot of the property's 15-slot entry in the settings catalogue; null for an unknown property.</summary>
		private static string CatalogueSlot(string name, int slot) {
			if (catalogue == null) {
				catalogue = new ConnectionPropertyCatalog().GetConnectionProperties();
			}
			for (int i = 0; i < catalogue.Length; i += 15) {
				if (DataConvert.EqualsIgnoreCase(catalogue[i], name)) {
					return catalogue[i + slot];
				}
			}
			return null;
		}
	}
}
