/*
 * Implements IDataAccess as one link of a chain. Each virtual method passes its arguments
 * unchanged to the next access and returns that access's result. A subclass overrides only the
 * calls it wants to change, and every other call keeps flowing down the chain. The null check on
 * _next is made on every call, so a subclass that replaces _next changes where later calls go.
 * DataAccessProxy adds nothing to the base and serves as a concrete link.
 */
using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// Pass-through base of the data-access layers: every call goes on to the next access in the
	/// chain. A layer built with no next access (a null next) answers each call with the type's
	/// default: null, 0 or false, and does nothing for the void calls.
	/// </summary>
	internal class ProxyIDataAccess : IDataAccess {
		/// <summary>
		/// Kept for subclasses; no method in this class reads it.
		/// </summary>
		protected IDataConnection _connObj;
		/// <summary>
		/// Protected and writable, so a subclass may relink the chain; each forwarding method reads
		/// it at call time.
		/// </summary>
		protected IDataAccess _next;

		public ProxyIDataAccess(IDataConnection connection, IDataAccess next) {
			_connObj = connection;
			_next = next;
		}

		/// <summary>
		/// At the end of the chain this gives 0, which a caller cannot tell apart from a real level
		/// 0 reported by a lower layer.
		/// </summary>
		public virtual int GetIsolationLevel() {
			if (_next == null) {
				return 0;
			}
			return _next.GetIsolationLevel();
		}

		/// <summary>
		/// As with the isolation level, false here may mean either a chain end or a lower layer
		/// that really has auto-commit off.
		/// </summary>
		public virtual bool GetAutoCommit() {
			if (_next == null) {
				return false;
			}
			return _next.GetAutoCommit();
		}

		public virtual CatalogInfo[] GetCatalogs() {
			if (_next == null) {
				return null;
			}
			return _next.GetCatalogs();
		}

		public virtual SchemaInfo[] GetSchemas(string catalog) {
			if (_next == null) {
				return null;
			}
			return _next.GetSchemas(catalog);
		}

		public virtual TableInfo[] GetTables(string catalog, string schema, string table, string[] tableTypes) {
			if (_next == null) {
				return null;
			}
			return _next.GetTables(catalog, schema, table, tableTypes);
		}

		public virtual ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			if (_next == null) {
				return null;
			}
			return _next.GetColumns(catalog, schema, table);
		}

		public virtual ForeignKeyInfo[] GetForeignKeys(string catalog, string schema, string table, int keyType) {
			if (_next == null) {
				return null;
			}
			return _next.GetForeignKeys(catalog, schema, table, keyType);
		}

		public virtual IndexInfo[] GetIndexes(string catalog, string schema, string table) {
			if (_next == null) {
				return null;
			}
			return _next.GetIndexes(catalog, schema, table);
		}

		public virtual SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
			if (_next == null) {
				return null;
			}
			return _next.GetProcedureParameters(catalog, schema, procedure);
		}

		public virtual SpInfo[] GetProcedures(string catalog, string schema, string procedure) {
			if (_next == null) {
				return null;
			}
			return _next.GetProcedures(catalog, schema, procedure);
		}

		public virtual IDataStatement CreateStatement(SQLQuery query) {
			if (_next == null) {
				return null;
			}
			return _next.CreateStatement(query);
		}

		public virtual PreparedResult PrepareQuery(IDataStatement statement) {
			if (_next == null) {
				return null;
			}
			return _next.PrepareQuery(statement);
		}

		/// <summary>
		/// The parameters and flags go down untouched; this layer neither reads nor copies them.
		/// </summary>
		public virtual IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parameters, int flags) {
			if (_next == null) {
				return null;
			}
			return _next.ExecuteQuery(statement, parameters, flags);
		}

		/// <summary>
		/// The void calls ask only the next layer; a deeper layer is reached only if that layer
		/// forwards the call in turn.
		/// </summary>
		public virtual void TestConnection() {
			if (_next != null) {
				_next.TestConnection();
			}
		}

		public virtual void Connect() {
			if (_next != null) {
				_next.Connect();
			}
		}

		public virtual void Disconnect() {
			if (_next != null) {
				_next.Disconnect();
			}
		}

		public virtual void Reset() {
			if (_next != null) {
				_next.Reset();
			}
		}

		public virtual void SetAutoCommit(bool autoCommit) {
			if (_next != null) {
				_next.SetAutoCommit(autoCommit);
			}
		}

		public virtual void BeginTransaction() {
			if (_next != null) {
				_next.BeginTransaction();
			}
		}

		public virtual void CommitTransaction() {
			if (_next != null) {
				_next.CommitTransaction();
			}
		}

		public virtual void RollbackTransaction() {
			if (_next != null) {
				_next.RollbackTransaction();
			}
		}

		public virtual void SetIsolationLevel(int level) {
			if (_next != null) {
				_next.SetIsolationLevel(level);
			}
		}

		public virtual void CancelQuery(IDataStatement statement) {
			if (_next != null) {
				_next.CancelQuery(statement);
			}
		}

		/// <summary>
		/// Returns the raw link, which may be null, so a caller can walk the chain by calling
		/// GetNext until it gets null.
		/// </summary>
		public virtual IDataAccess GetNext() {
			return _next;
		}
	}

	/// <summary>
	/// A plain pass-through layer over one data access.
	/// </summary>
	internal class DataAccessProxy : ProxyIDataAccess {
		/// <summary>
		/// Both arguments go to the base unchanged; a null next makes this link the end of the
		/// chain.
		/// </summary>
		public DataAccessProxy(IDataConnection connection, IDataAccess next)
			: base(connection, next) {
		}
	}
}
