namespace App.Serialization {
	/// <summary>
	/// The settings of a document-database session (what DataContext.GetOptions() returns). The
	/// connection fills the values from its properties.
	/// </summary>
	internal sealed class ProviderSettings {
		public int LogLevel;
		/// <summary>The database of a table that names no schema.</summary>
		public string DefaultDatabase;
		/// <summary>The flag every query and getMore is encoded and logged with (false for eval): SlaveOk.</summary>
		public bool SlaveOk;
		/// <summary>The batch size of a getMore request.</summary>
		public int GetMoreBatchSize;
		/// <summary>The number of documents sampled for columns; -1 reads every document through a cursor.</summary>
		public int RowScanDepth;
		/// <summary>The server version.</summary>
		public ServerVersion Version = new ServerVersion();
		public int BatchSize;
		public bool EnableAggregateCount;
		public bool UseFindCommand;
		public char[] ColumnDelimiters = new char[] { '.' };
		public bool FlattenObjects;
		public bool FlattenArrays;
		/// <summary>The number of array elements flattened into columns of their own (FlattenArrays).</summary>
		public int FlattenArrayCount;
		public string NameSeparator = ".";
		/// <summary>The members besides Server:Port, as "host:port,host:port" (ReplicaSet); empty for a single server.</summary>
		public string ReplicaSet;
	}

	/// <summary>
	/// A server version: its major and minor numbers.
	/// </summary>
	internal sealed class ServerVersion {
		public int Major;
		public int Minor;
	}
}
