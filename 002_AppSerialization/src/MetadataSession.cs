using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The in-memory metadata store that connections with the same settings share, with expiry.
	/// </summary>
	internal sealed class MetadataSession {
		private readonly ConnectionAdapter connection;
		private readonly int flags;

		public MetadataSession(ConnectionAdapter connection, int flags) {
			this.connection = connection;
			this.flags = flags;
		}

		/// <summary>The key of a table: the upper-cased catalog, schema and table, separated by '\0'.</summary>
		public static string H(string catalog, string schema, string table) {
			return (catalog + "\0" + schema + "\0" + table).ToUpper();
		}

		/// <summary>Drops an entry.</summary>
		public void A(MetadataRequest request, string catalog, string schema, string name) {
			throw NotYet();
		}

		/// <summary>True when the entry has expired.</summary>
		public bool U(MetadataRequest request, string catalog, string schema, string name) {
			throw NotYet();
		}

		/// <summary>Marks what a stored list covers.</summary>
		public void d(MetadataRequest request, string catalog, string schema, string[] tableTypes, RefreshMode mode) {
			throw NotYet();
		}

		public CatalogInfo[] f() {
			throw NotYet();
		}

		public void M(CatalogInfo[] catalogs) {
			throw NotYet();
		}

		public SchemaInfo[] C(string catalog) {
			throw NotYet();
		}

		public void C(string catalog, SchemaInfo[] schemas) {
			throw NotYet();
		}

		public TableInfo[] v(string catalog, string schema, string tablePattern, string[] types) {
			throw NotYet();
		}

		public void k(string catalog, string schema, TableInfo[] tables) {
			throw NotYet();
		}

		public SpInfo[] D(string catalog, string schema, string procedurePattern) {
			throw NotYet();
		}

		public void J(string catalog, string schema, SpInfo[] procedures) {
			throw NotYet();
		}

		public ColumnInfo[] M(string catalog, string schema, string table) {
			throw NotYet();
		}

		public void y(string catalog, string schema, string table, ColumnInfo[] columns) {
			throw NotYet();
		}

		public SpParameterInfo[] P(string catalog, string schema, string procedure) {
			throw NotYet();
		}

		public void w(string catalog, string schema, string procedure, SpParameterInfo[] parameters) {
			throw NotYet();
		}

		public IndexInfo[] l(string catalog, string schema, string table) {
			throw NotYet();
		}

		public void Q(string catalog, string schema, string table, IndexInfo[] indexes) {
			throw NotYet();
		}

		private static Exception NotYet() {
			return new NotImplementedException("issue 10: metadata cache (the in-memory MetadataSession)");
		}
	}
}
