using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A connection to the metadata cache store: runs the statements MetadataStorage builds.
	/// </summary>
	internal interface MetadataConnection {
		void Connect();
		bool GetAutoCommit();
		IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parameters, int flags);
		ColumnInfo[] GetColumns(string catalog, string schema, string table);
		void BeginTransaction();
		void CommitTransaction();
		void RollbackTransaction();
	}

	/// <summary>
	/// A cache-store connection with the full cache capabilities.
	/// </summary>
	internal interface ExtendedConnection : MetadataConnection {
	}
}
