using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// One layer of the data-access chain: metadata lists, statements and transactions.
	/// </summary>
	internal interface IDataAccess {
		int GetIsolationLevel();
		bool GetAutoCommit();
		CatalogInfo[] GetCatalogs();
		SchemaInfo[] GetSchemas(string catalog);
		TableInfo[] GetTables(string catalog, string schema, string table, string[] tableTypes);
		ColumnInfo[] GetColumns(string catalog, string schema, string table);
		ForeignKeyInfo[] GetForeignKeys(string catalog, string schema, string table, int keyType);
		IndexInfo[] GetIndexes(string catalog, string schema, string table);
		SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure);
		SpInfo[] GetProcedures(string catalog, string schema, string procedure);
		IDataStatement CreateStatement(SQLQuery query);
		PreparedResult PrepareQuery(IDataStatement statement);
		IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parameters, int flags);
		void TestConnection();
		void Connect();
		void Disconnect();
		void Reset();
		void SetAutoCommit(bool autoCommit);
		void BeginTransaction();
		void CommitTransaction();
		void RollbackTransaction();
		void SetIsolationLevel(int level);
		void CancelQuery(IDataStatement statement);
		IDataAccess GetNext();
	}

	/// <summary>
	/// A statement created for a query.
	/// </summary>
	internal interface IDataStatement {
		SQLQuery GetQuery();
		void Close();
	}

	/// <summary>
	/// Rows read forward; values by column position.
	/// </summary>
	internal interface IResultSet {
		bool Next();
		object GetValue(int index);
		/// <summary>
		/// The value converted to the given data type code.
		/// </summary>
		object GetValue(int index, int dataType);
		ColumnInfo[] GetMetadata();
		void Close();
	}

	/// <summary>
	/// The result of IDataAccess.PrepareQuery.
	/// </summary>
	internal class PreparedResult {
	}

	/// <summary>
	/// The connection as the SQL layer sees it.
	/// </summary>
	internal interface IDataConnection {
		string GetConnectionProperty(string name);
		string GetCatalogName();
		TableInfo[] GetTables(string catalog, string schema, string table);
		TableInfo[] GetViews(string catalog, string schema, string table);
		ILogger GetLogger();
	}

	internal interface ILogger {
		void Log(int level, string component, string message);
	}

	/// <summary>
	/// Log levels passed to ILogger.Log.
	/// </summary>
	internal static class LOG_LEVEL {
		public const int CRITICAL = 1;
	}
}
