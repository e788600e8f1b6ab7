using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The provider's connection, built from a connection string "Server=...;Port=...;Database=...".
	/// It answers the properties of the string, the provider's options, and the metadata calls the
	/// files make on it.
	/// </summary>
	internal partial class ConnectionAdapter : IDataConnection {
		private const string CatalogName = "DocumentStore";
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, object> options = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private ILogger logger;
		private ProviderSettings settings;
		private DataContext context;
		private IDataAccess dataAccess;
		/// <summary>The _ids the last INSERT on the connection produced (sys_identity).</summary>
		internal string[] LastInsertIds = new string[0];
		/// <summary>
		/// The statements run on the connection (sys_querystats): id, text, rows affected (-1 for
		/// a result of rows), run time in ms, start time, success and error.
		/// </summary>
		internal readonly List<object[]> QueryStats = new List<object[]>();
		/// <summary>The connection's own _userconnection, when the string gives none.</summary>
		private readonly string userConnection = Guid.NewGuid().ToString("N");

		public ConnectionAdapter(string connectionString) {
			foreach (string part in connectionString.Split(';')) {
				int equalsIndex = part.IndexOf('=');
				if (equalsIndex > 0) {
					properties[part.Substring(0, equalsIndex).Trim()] = part.Substring(equalsIndex + 1).Trim();
				}
			}
		}

		// ---- connection properties ----

		public string GetConnectionProperty(string name) {
			string value;
			if (properties.TryGetValue(name, out value)) {
				return value;
			}
			return DataConvert.EqualsIgnoreCase(name, "_userconnection") ? userConnection : CatalogueSlot(name, 3);
		}

		public bool GetBooleanProperty(string name, bool defaultValue) {
			return DataConvert.ToBoolean(GetConnectionProperty(name), defaultValue);
		}

		/// <summary>The properties of the settings catalogue, then those of the string it does not hold.</summary>
		public WrappedList<string> ListConnectionPropertyNames() {
			WrappedList<string> names = new WrappedList<string>();
			string[] entries = new ConnectionPropertyCatalog().GetConnectionProperties();
			for (int i = 0; i < entries.Length; i += 15) {
				names.Add(entries[i]);
			}
			foreach (string name in properties.Keys) {
				if (CatalogueSlot(name, 0) == null) {
					names.Add(name);
				}
			}
			return names;
		}

		/// <summary>The value of a property typed as the settings catalogue declares it (bool, int, else the text).</summary>
		public object GetTypedProperty(string name) {
			string value = GetConnectionProperty(name);
			switch (CatalogueSlot(name, 2)) {
				case "bool": return DataConvert.ToBoolean(value, false);
				case "int": return DataConvert.ToInt(value, 0);
				default: return value;
			}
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

		public int GetIntOption(string option, int defaultValue) {
			object value = GetDbOption(option);
			return value == null ? defaultValue : Convert.ToInt32(value);
		}

		public bool GetBooleanOption(string option, bool defaultValue) {
			object value = GetDbOption(option);
			return value == null ? defaultValue : DataConvert.ToBoolean(Convert.ToString(value), defaultValue);
		}

		public bool HasOption(string option) {
			return GetBooleanOption(option, false);
		}

		// ---- session, logging, parsing ----

		/// <summary>The connection's logger: messages up to the Verbosity level, appended to the Logfile.</summary>
		public ILogger GetLogger() {
			if (logger == null) {
				logger = new FileLogger(DataConvert.ToInt(GetConnectionProperty("Verbosity"), 1), GetConnectionProperty("Logfile"));
			}
			return logger;
		}

		/// <summary>
		/// Opens the wire session on Server:Port with the settings of the properties. A property
		/// the catalogue marks required, whose condition holds, must not be empty.
		/// </summary>
		public void Open() {
			string[] entries = new ConnectionPropertyCatalog().GetConnectionProperties();
			for (int i = 0; i < entries.Length; i += 15) {
				if (DataConvert.EqualsIgnoreCase(entries[i + 6], "true") && ConditionHolds(entries[i + 12]) && DataConvert.IsNullOrEmpty(GetConnectionProperty(entries[i]))) {
					throw new DataException("Connection", MessageFormatter.Format("The connection property {0} is required.", entries[i]));
				}
			}
			settings = new ProviderSettings();
			settings.LogLevel = DataConvert.ToInt(GetConnectionProperty("Verbosity"), 1);
			settings.DefaultDatabase = GetConnectionProperty("Database");
			settings.SlaveOk = GetBooleanProperty("SlaveOK", false);
			settings.BatchSize = DataConvert.ToInt(GetConnectionProperty("Pagesize"), 4096);
			settings.GetMoreBatchSize = settings.BatchSize;
			settings.RowScanDepth = DataConvert.ToInt(GetConnectionProperty("RowScanDepth"), 100);
			settings.UseFindCommand = GetBooleanProperty("UseFindAPI", false);
			settings.FlattenObjects = GetBooleanProperty("FlattenObjects", true);
			settings.FlattenArrayCount = DataConvert.ToInt(GetConnectionProperty("FlattenArrays"), 0);
			settings.FlattenArrays = settings.FlattenArrayCount > 0;
			settings.ReplicaSet = GetConnectionProperty("ReplicaSet");
			context = new DataContext(settings, GetLogger());
			context.Open(GetConnectionProperty("Server"), DataConvert.ToInt(GetConnectionProperty("Port"), 27017));
			BsonElement command = WireProtocol.Element(null, 3, null);
			command.AddChild(WireProtocol.Element("buildInfo", 16, 1));
			BsonElement version = context.RunCommand("admin", command).FindChildByName("versionArray");
			settings.Version.Major = Convert.ToInt32(version.GetChildAt(0).Value);
			settings.Version.Minor = Convert.ToInt32(version.GetChildAt(1).Value);
			OpenDataAccess();
		}

		/// <summary>
		/// The data-access chain: retries over the metadata cache (CacheMetadata) over the
		/// table-valued functions over the document data access.
		/// </summary>
		private void OpenDataAccess() {
			IDataAccess access = new TableValuedFunctionDataAccess(this, new DocumentDataAccess(this));
			if (GetBooleanProperty("CacheMetadata", false)) {
				access = new CachingDataAccess(this, access);
			}
			dataAccess = new InterceptedDataAccess(access, new InterceptedDataAccess.RetryInvoker(new RetryPolicy(), this, 1000, 3));
			dataAccess.Connect();
		}

		/// <summary>The data-access chain, opened on first use.</summary>
		public IDataAccess GetDataAccess() {
			if (dataAccess == null) {
				Open();
			}
			return dataAccess;
		}

		/// <summary>
		/// Runs a statement through the data-access chain; its statistics are kept (QueryStats), its
		/// text being its kind and its table or procedure.
		/// </summary>
		public IResultSet ExecuteQuery(SqlStatement statement, QueryParameterCollection parameters) {
			string text = statement.GetStatementType() + " " + (statement is SqlCallSPStatement ? ((SqlCallSPStatement)statement).GetSPName() : statement.GetTableName());
			DateTime start = DateTime.Now;
			Stopwatch watch = Stopwatch.StartNew();
			try {
				IResultSet result = GetDataAccess().ExecuteQuery(GetDataAccess().CreateStatement(new SQLQuery(new SqlParser(statement), 0)), parameters, 0);
				AddQueryStats(text, result is TableResultSet ? ((TableResultSet)result).AffectedRows() : -1, watch, start, null);
				return result;
			}
			catch (Exception e) {
				AddQueryStats(text, 0, watch, start, e.Message);
				throw;
			}
		}

		/// <summary>Keeps the statistics of a statement run on the connection.</summary>
		private void AddQueryStats(string text, int affected, Stopwatch watch, DateTime start, string error) {
			lock (QueryStats) {
				QueryStats.Add(new object[] { QueryStats.Count + 1, text, affected, watch.ElapsedMilliseconds, start.ToString("yyyy-MM-dd HH:mm:ss.fff"), error == null, error });
			}
		}

		public void Close() {
			if (context != null) {
				context.Close();
				context = null;
			}
			dataAccess = null;
		}

		/// <summary>The wire session, opened on first use.</summary>
		public DataContext GetContext() {
			if (context == null) {
				Open();
			}
			return context;
		}

		/// <summary>A condition of the catalogue: empty, "Key=NotEmpty", or "Key=v1,v2" (the value of Key is one of them).</summary>
		private bool ConditionHolds(string condition) {
			int equalsIndex = condition.IndexOf('=');
			if (equalsIndex < 0) {
				return true;
			}
			string value = GetConnectionProperty(condition.Substring(0, equalsIndex));
			string expected = condition.Substring(equalsIndex + 1);
			if (expected == "NotEmpty") {
				return !DataConvert.IsNullOrEmpty(value);
			}
			return value != null && DataConvert.IndexOfIgnoreCase(expected.Split(','), value) >= 0;
		}

		/// <summary>The SQL dialect of the provider's statements: none.</summary>
		public Dialect GetParserContext() {
			return null;
		}

		// ---- metadata ----

		/// <summary>The one catalog; the databases are its schemas.</summary>
		public string GetCatalogName() {
			return CatalogName;
		}

		/// <summary>The collections of a database (schema; none named: the default database), or the one named table.</summary>
		public TableInfo[] GetTables(string catalog, string schema, string table) {
			DataContext session = GetContext();
			string database = schema != null ? schema : settings.DefaultDatabase;
			QueryRequest request = new QueryRequest(database, WireProtocol.CommandCollection, settings.SlaveOk);
			request.Query = WireProtocol.ListCollectionsCommand(settings.Version.Major);
			request.Limit = -1;
			FieldSpec[] statusFields = FieldSpec.CreateMany("ok, code, errmsg, cursor.id", "ok, code, errmsg, cursor.id");
			FieldSpec[] fields = FieldSpec.CreateMany(",,,,name,type", ",,,,name,type");
			IResponseReader reader = new ResponseReader(session, request, new DocumentQuery(settings, ColumnQuery.FirstBatch, fields, statusFields), new DocumentQuery(settings, ColumnQuery.NextBatch, fields, statusFields), statusFields.Length - 1);
			List<TableInfo> tables = new List<TableInfo>();
			while (reader.Next()) {
				if (!DataTypeMapper.IsOk(reader, 0)) {
					throw new DataException("Command", string.Concat(reader.GetValue(2)));
				}
				string name = (string)reader.GetValue(4);
				if (DataConvert.EqualsIgnoreCase("collection", (string)reader.GetValue(5)) && (table == null || DataConvert.EqualsIgnoreCase(table, name))) {
					tables.Add(new TableInfo(CatalogName, database, name, "TABLE", null, null, false, null));
				}
			}
			return tables.ToArray();
		}

		/// <summary>The views of a database, or the one named view.</summary>
		public TableInfo[] GetViews(string catalog, string schema, string table) {
			DataContext session = GetContext();
			string database = schema != null ? schema : settings.DefaultDatabase;
			List<TableInfo> views = new List<TableInfo>();
			foreach (TableInfo view in new MetadataProvider2(session, CatalogName).GetViews(database)) {
				if (table == null || DataConvert.EqualsIgnoreCase(table, view.GetTableName())) {
					views.Add(view);
				}
			}
			return views.ToArray();
		}

		/// <summary>The columns of a collection or view, through the data-access chain (found by sampling its documents).</summary>
		public ColumnInfo[] GetTableColumns(string catalog, string schema, string table, LoadOptions loadOptions) {
			return GetDataAccess().GetColumns(catalog, schema, table);
		}

		/// <summary>The key columns (_id) of each table of a statement, by table name.</summary>
		public NameTableMap<string, ColumnTable> GetKeyColumns(SqlStatement statement) {
			NameTableMap<string, ColumnTable> keys = new NameTableMap<string, ColumnTable>();
			for (int i = 0; i < statement.GetTables().Size(); i++) {
				SqlTable table = statement.GetTables().Get(i);
				ColumnTable columns = new ColumnTable();
				foreach (ColumnInfo column in GetTableColumns(table.GetCatalog(), table.GetSchema(), table.GetName(), new LoadOptions())) {
					if (column.GetIsKey()) {
						columns.Add(column);
					}
				}
				keys.Put(table.GetName(), columns);
			}
			return keys;
		}

		/// <summary>True when the SkipKeyDetection property turns off the paged cursor's duplicate-key detection.</summary>
		public bool SkipKeyDetection() {
			return GetBooleanProperty("SkipKeyDetection", false);
		}

		/// <summary>The parameters of a procedure, through the data-access chain.</summary>
		public ProcedureParameters LoadProcedureParameters(string catalog, string schema, string procedure) {
			return new ProcedureParameters(GetDataAccess().GetProcedureParameters(catalog, schema, procedure));
		}

		/// <summary>Appends the messages up to a level to a file (none when no file is named).</summary>
		private sealed class FileLogger : ILogger {
			private readonly int level;
			private readonly string file;

			public FileLogger(int level, string file) {
				this.level = level;
				this.file = file;
			}

			public void Log(int level, string component, string message) {
				if (level <= this.level && !DataConvert.IsNullOrEmpty(file)) {
					lock (this) {
						File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + component + "] " + message + Environment.NewLine);
					}
				}
			}
		}
	}
}
