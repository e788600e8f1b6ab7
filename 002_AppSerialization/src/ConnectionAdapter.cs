using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The provider's connection, built from a connection string "Server=...;Port=...;Database=...".
	/// It answers the properties of the string, the provider's options, and the metadata calls the
	/// files make on it.
	/// </summary>
	internal partial class ConnectionAdapter : IDataConnection {
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> options = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public ConnectionAdapter(string connectionString) {
			foreach (string part in connectionString.Split(';')) {
				int eq = part.IndexOf('=');
				if (eq > 0) {
					properties[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
				}
			}
		}

		// ---- connection properties ----

		public string GetConnectionProperty(string name) {
			string value;
			if (properties.TryGetValue(name, out value)) {
				return value;
			}
			throw new NotImplementedException("issue 6: ConnectionAdapter (defaults from the settings catalogue)");
		}

		public bool GetBooleanProperty(string name, bool defaultValue) {
			return DataConvert.ToBoolean(GetConnectionProperty(name), defaultValue);
		}

		public WrappedList<string> ListConnectionPropertyNames() {
			throw new NotImplementedException("issue 6: ConnectionAdapter (the settings catalogue)");
		}

		/// <summary>The value of a property typed as the settings catalogue declares it.</summary>
		public object n(string name) {
			throw new NotImplementedException("issue 6: ConnectionAdapter (the settings catalogue)");
		}

		// ---- provider options (DbOptions keys); an option not set gives the default ----

		public object GetDbOption(string option) {
			object value;
			return options.TryGetValue(option, out value) ? value : null;
		}

		public string GetOption(string option, string defaultValue) {
			object value = GetDbOption(option);
			return value == null ? defaultValue : Convert.ToString(value);
		}

		public int xm(string option, int defaultValue) {
			object value = GetDbOption(option);
			return value == null ? defaultValue : Convert.ToInt32(value);
		}

		public bool xT(string option, bool defaultValue) {
			object value = GetDbOption(option);
			return value == null ? defaultValue : DataConvert.ToBoolean(Convert.ToString(value), defaultValue);
		}

		public bool HasOption(string option) {
			return xT(option, false);
		}

		// ---- session, logging, parsing ----

		public ILogger GetLogger() {
			throw new NotImplementedException("issue 6: ConnectionAdapter (the connection's logger)");
		}

		/// <summary>The SQL dialect of the provider's statements: none.</summary>
		public Dialect GetParserContext() {
			return null;
		}

		// ---- metadata ----

		public string GetCatalogName() {
			throw new NotImplementedException("issue 6: discovery (catalog name)");
		}

		public TableInfo[] GetTables(string catalog, string schema, string table) {
			throw new NotImplementedException("issue 6: discovery (collections of a database)");
		}

		public TableInfo[] GetViews(string catalog, string schema, string table) {
			throw new NotImplementedException("issue 6: discovery (views of a database)");
		}

		public ColumnInfo[] GetTableColumns(string catalog, string schema, string table, LoadOptions loadOptions) {
			throw new NotImplementedException("issue 6: discovery (columns of a collection)");
		}

		/// <summary>The key columns of each table of a statement, by table name.</summary>
		public NameTableMap<string, ColumnTable> GetKeyColumns(SqlStatement statement) {
			throw new NotImplementedException("issue 6: discovery (key columns)");
		}

		public bool SkipKeyDetection() {
			throw new NotImplementedException("issue 12: paged cursor (key detection)");
		}

		public ProcedureParameters LoadProcedureParameters(string catalog, string schema, string procedure) {
			throw new NotImplementedException("issue 9: procedures (parameters of a procedure)");
		}
	}
}
