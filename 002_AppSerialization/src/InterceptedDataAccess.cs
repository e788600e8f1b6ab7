/*
 * Wraps a data-access layer so that its calls can be repeated after retryable failures. Each
 * public method binds the wrapped layer's method to a private delegate with the same signature,
 * packs its arguments into an object array, and passes both to the nested RetryInvoker. The
 * invoker calls the delegate through DynamicInvoke until the call succeeds, the retries run out,
 * or its RetryPolicy refuses another try, and the method casts the boxed result back to its return
 * type. Disconnect and GetNext skip the invoker. RetryInvoker's fields are set only in its
 * constructor, so one instance can serve every method.
 */
using System;

namespace App.Serialization {
	internal class InterceptedDataAccess : EvdeFen.Sql.IDataAccess {
		private EvdeFen.Sql.IDataAccess inner;
		private RetryInvoker retryInvoker;
		/// <summary>
		/// A null retry invoker passes every call straight to the inner layer.
		/// </summary>
		public InterceptedDataAccess(EvdeFen.Sql.IDataAccess inner, RetryInvoker retryInvoker) {
			this.inner = inner;
			this.retryInvoker = retryInvoker;
		}
		/// <summary>
		/// Each wrapped method has its own delegate type because DynamicInvoke needs a concrete
		/// delegate whose parameters line up with the args array.
		/// </summary>
		private delegate int IsolationLevelCall();
		public int GetIsolationLevel() {
			IsolationLevelCall call;
			int result;
			if (retryInvoker != null) {
				// The delegate is bound to the inner instance, so every retry calls the same
				// wrapped object again.
				call = inner.GetIsolationLevel;
				result = (int)retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				result = inner.GetIsolationLevel();
			}
			return result;
		}
		private delegate bool AutoCommitCall();
		public bool GetAutoCommit() {
			AutoCommitCall call;
			bool result;
			if (retryInvoker != null) {
				call = inner.GetAutoCommit;
				result = (bool)retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				result = inner.GetAutoCommit();
			}
			return result;
		}
		private delegate EvdeFen.Sql.CatalogInfo[] CatalogsCall();
		public EvdeFen.Sql.CatalogInfo[] GetCatalogs() {
			CatalogsCall call;
			EvdeFen.Sql.CatalogInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetCatalogs;
				result = (EvdeFen.Sql.CatalogInfo[])retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				result = inner.GetCatalogs();
			}
			return result;
		}
		private delegate EvdeFen.Sql.SchemaInfo[] SchemasCall(string catalog);
		public EvdeFen.Sql.SchemaInfo[] GetSchemas(string catalog) {
			SchemasCall call;
			EvdeFen.Sql.SchemaInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetSchemas;
				result = (EvdeFen.Sql.SchemaInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog});
			}
			else {
				result = inner.GetSchemas(catalog);
			}
			return result;
		}
		private delegate EvdeFen.Sql.TableInfo[] TablesCall(string catalog, string schema, string table, string[] tableTypes);
		public EvdeFen.Sql.TableInfo[] GetTables(string catalog, string schema, string table, string[] tableTypes) {
			TablesCall call;
			EvdeFen.Sql.TableInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetTables;
				result = (EvdeFen.Sql.TableInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog,schema,table,tableTypes});
			}
			else {
				result = inner.GetTables(catalog,schema,table,tableTypes);
			}
			return result;
		}
		private delegate EvdeFen.Sql.ColumnInfo[] ColumnsCall(string catalog, string schema, string table);
		public EvdeFen.Sql.ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			ColumnsCall call;
			EvdeFen.Sql.ColumnInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetColumns;
				result = (EvdeFen.Sql.ColumnInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog,schema,table});
			}
			else {
				result = inner.GetColumns(catalog,schema,table);
			}
			return result;
		}
		private delegate EvdeFen.Sql.ForeignKeyInfo[] ForeignKeysCall(string catalog, string schema, string table, int keyType);
		public EvdeFen.Sql.ForeignKeyInfo[] GetForeignKeys(string catalog, string schema, string table, int keyType) {
			ForeignKeysCall call;
			EvdeFen.Sql.ForeignKeyInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetForeignKeys;
				// keyType is boxed into the args array, and DynamicInvoke unboxes it back to int
				// for the inner call.
				result = (EvdeFen.Sql.ForeignKeyInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog,schema,table,keyType});
			}
			else {
				result = inner.GetForeignKeys(catalog,schema,table,keyType);
			}
			return result;
		}
		private delegate EvdeFen.Sql.IndexInfo[] IndexesCall(string catalog, string schema, string table);
		public EvdeFen.Sql.IndexInfo[] GetIndexes(string catalog, string schema, string table) {
			IndexesCall call;
			EvdeFen.Sql.IndexInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetIndexes;
				result = (EvdeFen.Sql.IndexInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog,schema,table});
			}
			else {
				result = inner.GetIndexes(catalog,schema,table);
			}
			return result;
		}
		private delegate EvdeFen.Sql.SpParameterInfo[] ProcedureParametersCall(string catalog, string schema, string procedure);
		public EvdeFen.Sql.SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
			ProcedureParametersCall call;
			EvdeFen.Sql.SpParameterInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetProcedureParameters;
				result = (EvdeFen.Sql.SpParameterInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog,schema,procedure});
			}
			else {
				result = inner.GetProcedureParameters(catalog,schema,procedure);
			}
			return result;
		}
		private delegate EvdeFen.Sql.SpInfo[] ProceduresCall(string catalog, string schema, string procedure);
		public EvdeFen.Sql.SpInfo[] GetProcedures(string catalog, string schema, string procedure) {
			ProceduresCall call;
			EvdeFen.Sql.SpInfo[] result;
			if (retryInvoker != null) {
				call = inner.GetProcedures;
				result = (EvdeFen.Sql.SpInfo[])retryInvoker.InvokeWithRetry(call, new object[]{catalog,schema,procedure});
			}
			else {
				result = inner.GetProcedures(catalog,schema,procedure);
			}
			return result;
		}
		private delegate EvdeFen.Sql.IDataStatement CreateStatementCall(EvdeFen.Sql.SQLQuery query);
		/// <summary>
		/// A failed attempt yields no statement, so only the statement from the attempt that
		/// succeeds reaches the caller.
		/// </summary>
		public EvdeFen.Sql.IDataStatement CreateStatement(EvdeFen.Sql.SQLQuery query) {
			CreateStatementCall call;
			EvdeFen.Sql.IDataStatement result;
			if (retryInvoker != null) {
				call = inner.CreateStatement;
				result = (EvdeFen.Sql.IDataStatement)retryInvoker.InvokeWithRetry(call, new object[]{query});
			}
			else {
				result = inner.CreateStatement(query);
			}
			return result;
		}
		private delegate EvdeFen.Sql.PreparedResult PrepareQueryCall(EvdeFen.Sql.IDataStatement statement);
		public EvdeFen.Sql.PreparedResult PrepareQuery(EvdeFen.Sql.IDataStatement statement) {
			PrepareQueryCall call;
			EvdeFen.Sql.PreparedResult result;
			if (retryInvoker != null) {
				call = inner.PrepareQuery;
				result = (EvdeFen.Sql.PreparedResult)retryInvoker.InvokeWithRetry(call, new object[]{statement});
			}
			else {
				result = inner.PrepareQuery(statement);
			}
			return result;
		}
		private delegate EvdeFen.Sql.IResultSet ExecuteQueryCall(EvdeFen.Sql.IDataStatement statement, EvdeFen.Sql.QueryParameterCollection parameters, int flags);
		/// <summary>
		/// A retry executes the query again in full, with the same statement, parameters and flags.
		/// </summary>
		public EvdeFen.Sql.IResultSet ExecuteQuery(EvdeFen.Sql.IDataStatement statement, EvdeFen.Sql.QueryParameterCollection parameters, int flags) {
			ExecuteQueryCall call;
			EvdeFen.Sql.IResultSet result;
			if (retryInvoker != null) {
				call = inner.ExecuteQuery;
				result = (EvdeFen.Sql.IResultSet)retryInvoker.InvokeWithRetry(call, new object[]{statement,parameters,flags});
			}
			else {
				result = inner.ExecuteQuery(statement,parameters,flags);
			}
			return result;
		}
		private delegate void TestConnectionCall();
		public void TestConnection() {
			TestConnectionCall call;
			if (retryInvoker != null) {
				call = inner.TestConnection;
				// For void delegates DynamicInvoke yields null, so the invoker's return value is
				// ignored here and in the other void methods.
				retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				inner.TestConnection();
			}
		}
		private delegate void ConnectCall();
		public void Connect() {
			ConnectCall call;
			if (retryInvoker != null) {
				call = inner.Connect;
				retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				inner.Connect();
			}
		}
		/// <summary>
		/// Disconnect is called on the inner layer directly even when a retry invoker is set, so a
		/// failing disconnect is not repeated.
		/// </summary>
		public void Disconnect() {
			inner.Disconnect();
		}
		private delegate void ResetCall();
		public void Reset() {
			ResetCall call;
			if (retryInvoker != null) {
				call = inner.Reset;
				retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				inner.Reset();
			}
		}
		private delegate void SetAutoCommitCall(bool autoCommit);
		public void SetAutoCommit(bool autoCommit) {
			SetAutoCommitCall call;
			if (retryInvoker != null) {
				call = inner.SetAutoCommit;
				retryInvoker.InvokeWithRetry(call, new object[]{autoCommit});
			}
			else {
				inner.SetAutoCommit(autoCommit);
			}
		}
		private delegate void BeginTransactionCall();
		public void BeginTransaction() {
			BeginTransactionCall call;
			if (retryInvoker != null) {
				call = inner.BeginTransaction;
				retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				inner.BeginTransaction();
			}
		}
		private delegate void CommitTransactionCall();
		public void CommitTransaction() {
			CommitTransactionCall call;
			if (retryInvoker != null) {
				call = inner.CommitTransaction;
				retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				inner.CommitTransaction();
			}
		}
		private delegate void RollbackTransactionCall();
		public void RollbackTransaction() {
			RollbackTransactionCall call;
			if (retryInvoker != null) {
				call = inner.RollbackTransaction;
				retryInvoker.InvokeWithRetry(call, null);
			}
			else {
				inner.RollbackTransaction();
			}
		}
		private delegate void SetIsolationLevelCall(int level);
		public void SetIsolationLevel(int level) {
			SetIsolationLevelCall call;
			if (retryInvoker != null) {
				call = inner.SetIsolationLevel;
				retryInvoker.InvokeWithRetry(call, new object[]{level});
			}
			else {
				inner.SetIsolationLevel(level);
			}
		}
		private delegate void CancelQueryCall(EvdeFen.Sql.IDataStatement statement);
		public void CancelQuery(EvdeFen.Sql.IDataStatement statement) {
			CancelQueryCall call;
			if (retryInvoker != null) {
				call = inner.CancelQuery;
				retryInvoker.InvokeWithRetry(call, new object[]{statement});
			}
			else {
				inner.CancelQuery(statement);
			}
		}
		/// <summary>
		/// Returns the wrapped layer itself, and calls made on that layer bypass the retry
		/// handling.
		/// </summary>
		public EvdeFen.Sql.IDataAccess GetNext() {
			return inner;
		}
		/// <summary>
		/// Repeats a delegate call after failures that carry a RetryableException somewhere in their
		/// InnerException chain, up to maxRetries extra attempts.
		/// </summary>
		internal sealed class RetryInvoker {
			/// <summary>
			/// Told through OnGiveUp when the invoker stops, and consulted through ShouldRetry
			/// after each wait.
			/// </summary>
			private RetryPolicy retryPolicy;
			/// <summary>
			/// Used here only to reach the logger for retry messages.
			/// </summary>
			private EvdeFen.Sql.IDataConnection connection;
			/// <summary>
			/// Starting wait; a positive delay taken from a RetryableException replaces it for the
			/// rest of that call.
			/// </summary>
			private int retryDelay;
			private int maxRetries;
			/// <summary>
			/// retryDelay is the wait in milliseconds before a retry when the error gives none;
			/// maxRetries the number of retries after the first attempt.
			/// </summary>
			public RetryInvoker(RetryPolicy retryPolicy, EvdeFen.Sql.IDataConnection connection, int retryDelay, int maxRetries) {
				this.retryPolicy = retryPolicy;
				this.connection = connection;
				this.retryDelay = retryDelay;
				this.maxRetries = maxRetries;
			}
			/// <summary>
			/// Args must match the delegate's parameters in count and type; null is passed for
			/// parameterless delegates. Failures come out wrapped in TargetInvocationException from
			/// DynamicInvoke, which is why the RetryableException search walks inner exceptions; the error rethrown is
			/// the unwrapped one.
			/// </summary>
			public object InvokeWithRetry(System.Delegate method, object[] args) {
				object result = null;
				// attempt counts the calls made. With maxRetries 2, calls one, two and three may
				// run, and a failure on the third gives attempt 3 > 2, which ends the loop.
				int attempt = 0;
				// The delay carries over between retries: a retryable error with delay 2000 sets
				// it to 2000, and a later error whose delay is 0 leaves it at 2000.
				int delay = retryDelay;
				System.Exception failure = null;
				RetryableException retryable = null;
				while(true) {
					try {
						attempt++;
						result = method.DynamicInvoke(args);
						failure = null;
						break;
					}
					catch(System.Exception ex) {
						// Past the retry limit, or when the exception is not of the RetryableException kind, the
						// error is handed to the policy and rethrown unchanged.
						if (attempt > maxRetries || !DataConvert.HasCause(ex, typeof (RetryableException))) {
							retryPolicy.OnGiveUp(ex);
							failure = ex;
							break;
						}
						// The first RetryableException found, searching from the outer exception
						// inward, supplies the delay and is the error the policy judges.
						retryable = this.FindRetryable(ex);
						if (retryable != null) {
							if (retryable.GetRetryDelay() > 0) {
								delay = retryable.GetRetryDelay();
							}
						}
						else {
							retryPolicy.OnGiveUp(ex);
							// No RetryableException was found in the chain here, so the loop ends with failure
							// still null and the call returns the last result, null, instead of
							// throwing.
							break;
						}
						// No message is logged when the connection has no logger; otherwise the
						// message carries the attempt number and the retryable error's text.
						if (connection.GetLogger()!= null) {
							EvdeFen.Sql.ILogger logger = connection.GetLogger();
							logger.Log(1, "Core ", MessageFormatter.Format("Retrying the request attempt number [{0}] after finding error: {1}", new object[]{attempt, DataConvert.GetExceptionMessage(retryable)}));
						}
						// The wait comes before the policy is asked, so a refused retry still
						// costs one delay.
						System.Threading.Thread.Sleep(delay);
						// A refusal ends the loop with this attempt's exception, which is then
						// unwrapped and rethrown; OnGiveUp is not called on this path.
						if (!retryPolicy.ShouldRetry(retryable)) {
							failure = ex;
							break;
						}
					}
				}
				if (failure!= null) {
					// DynamicInvoke wraps the call's error; the caller gets the error itself, with
					// its stack trace.
					if (failure is System.Reflection.TargetInvocationException && failure.InnerException != null) {
						failure = failure.InnerException;
					}
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
				}
				return result;
			}
			/// <summary>
			/// Returns the first RetryableException from the exception down through its inner exceptions, or null
			/// when there is none.
			/// </summary>
			private RetryableException FindRetryable(System.Exception error) {
				System.Exception current = error;
				RetryableException found = null;
				while(current != null) {
					if (current is RetryableException) {
						found = (RetryableException)current;
						break;
					}
					current = current.InnerException;
				}
				return found;
			}
		}
	}
}
