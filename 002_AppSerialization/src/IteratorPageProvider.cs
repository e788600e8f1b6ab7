/*
 * Loads metadata rows through a pull-style pager while capping how many loads run at once for each
 * connection and query. Two static maps shared by all instances, each guarded by a lock on the map
 * itself, hold a counting semaphore for each "userConnection:queryId" key and a slot pool for each
 * user connection. Load takes a semaphore count and a slot, passes the slot number to the loader
 * as the "iterator@key" option, and configures the pager. GetResults drains the pager and gives
 * back both the count and the slot. The static methods let callers list closed slots, reset a
 * connection's state, or close a query's iterator.
 */
using System;

namespace App.Serialization {
	internal sealed class IteratorPageProvider : PageProviderBase {
		private ILoadHandler handler;
		private RowPager pager;
		private string queryId;
		private int slot;
		/// <summary>
		/// Holds one pool per _userconnection value; entries are never removed from this map, only
		/// cleared or have their slots closed.
		/// </summary>
		private static NameTableMap<string, IteratorSlotPool> slotPools = new NameTableMap<string, IteratorSlotPool>();
		/// <summary>
		/// CloseIterator and ResetConnectionState remove entries from this map. A later release for
		/// a removed key finds nothing and skips the release, and the next acquire creates a new
		/// semaphore at full count.
		/// </summary>
		private static NameTableMap<string, System.Threading.Semaphore> semaphores = new NameTableMap<string, System.Threading.Semaphore>();
		public IteratorPageProvider(MetadataLoadEngine provider, LoadContext request, object source, PropertyBag options, EvdeFen.Sql.SQLQuery query, ILoadHandler handler) : base(provider, request, source, options) {
			this.handler = handler;
			// Without a query the id is empty, so all such loads on one connection share the key
			// "userConnection:".
			if (query!= null) {
				queryId = query.GetQueryId();
			}
			else {
				queryId = "";
			}
		}
		public override void Load() {
			// Blocks for up to two minutes. Every successful Load must be followed by GetResults,
			// or the semaphore count and the slot stay held; a failed Load gives both back.
			slot = AcquireIterator(session, queryId);
			try {
				LoadDefinition definition = null;
				PropertyBag loadOptions = null;
				if (source is string) {
					definition = provider.FindDefinition((string)source);
				}
				if (definition != null || source is IMetadataLoader) {
					loadOptions = options;
					if (loadOptions == null) {
						loadOptions = new PropertyBag();
					}
					// string.Concat turns the slot into its decimal text, for example slot 3
					// becomes "3".
					loadOptions.Put("iterator@key", string.Concat(slot));
				}
				if (source is IMetadataLoader) {
					pager = provider.PullLoader(request, (IMetadataLoader)source, loadOptions, handler);
				}
				else if (definition!= null) {
					pager = provider.PullDefinition(request, definition, loadOptions, handler);
				}
				if (pager!= null) {
					// The queue size comes from the session's ParallelPageProviderQueueSize
					// option, with 5000 passed as the default.
					pager.SetQueueSize(GetSession().GetIntOption(EvdeFen.Sql.DbOptions.ParallelPageProviderQueueSize, 5000));
					pager.SetFirstRow(1);
					pager.SetMaxRows(-1);
					if (handler is IPagerHandler) {
						pager.SetHandler((IPagerHandler)handler);
					}
				}
			}
			catch(System.Exception) {
				ReleaseIterator(session, queryId, slot);
				throw;
			}
		}
		public override WrappedList<MetadataRow> GetResults() {
			try {
				WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
				// With no pager, because the source was neither a known definition nor a loader,
				// the list is empty, and the finally block still releases.
				if (pager == null) {
					return rows;
				}
				// Every remaining row is pulled into memory before the list is returned.
				while (!pager.IsDone() && pager.MoveNext(-1)) {
					rows.Add(pager.GetCurrent());
				}
				return rows;
			}
			finally {
				// This release pairs with the acquire in Load, so each Load must be matched by
				// exactly one GetResults.
				ReleaseIterator(session, queryId, slot);
			}
		}
		/// <summary>
		/// Returns the connection's closed slot numbers as strings. Each number is reported only
		/// once, because the pool marks it Reported.
		/// </summary>
		public static WrappedList<string> CollectConnectionKeys(EvdeFen.Sql.IDataConnection connection) {
			string userConnection = connection.GetConnectionProperty("_userconnection");
			if (DataConvert.IsNullOrEmpty(userConnection)) {
				throw MessageFormatter.CreateException("CoreException", "Unknown connection: _userconnection is not defined", new object[0]);
			}
			lock (slotPools) {
				if (slotPools.ContainsKey(userConnection)) {
					return slotPools.Get(userConnection).GetClosedSlots();
				}
			}
			return new WrappedList<string>();
		}
		/// <summary>
		/// Reads the MaxThreads connection property and falls back to 5 through ToInt's default
		/// argument or when ToInt throws DataException.
		/// </summary>
		private static int GetMaxThreads(EvdeFen.Sql.IDataConnection connection) {
			int maxThreads = 5;
			string value = connection.GetConnectionProperty("MaxThreads");
			try {
				maxThreads = DataConvert.ToInt(value, 5);
			}
			catch(DataException) {
				maxThreads = 5;
			}
			return maxThreads;
		}
		private static int AcquireIterator(EvdeFen.Sql.IDataConnection connection, string queryId) {
			System.Threading.Semaphore semaphore = null;
			string userConnection = connection.GetConnectionProperty("_userconnection");
			if (DataConvert.IsNullOrEmpty(userConnection)) {
				throw MessageFormatter.CreateException("rsb:pageresult:acquire page", "Unknown connection: _userconnection is not defined", new object[0]);
			}
			string key = userConnection + ":" + queryId;
			// A semaphore is created on first use of a key with all maxThreads counts free, so
			// MaxThreads is read once per key until that entry is removed.
			lock (semaphores) {
				if (!semaphores.ContainsKey(key)) {
					int maxThreads = GetMaxThreads(connection);
					semaphore = new System.Threading.Semaphore(maxThreads, maxThreads);
					semaphores.Put(key, semaphore);
				}
				else {
					semaphore = semaphores.Get(key);
				}
			}
			IteratorSlotPool pool = null;
			lock (slotPools) {
				if (!slotPools.ContainsKey(userConnection)) {
					pool = new IteratorSlotPool();
					slotPools.Put(userConnection, pool);
				}
				else {
					pool = slotPools.Get(userConnection);
				}
			}
			try {
				// The wait of up to 120000 ms happens outside both locks, so a blocked caller does
				// not hold up other keys. A timeout's own exception is caught below and becomes
				// the inner error of the "Failed to acquire" exception.
				if (!semaphore.WaitOne(120000)) {
					throw MessageFormatter.CreateException("rsb:iterator", "Timeout when acquiring iterator semaphore.", new object[0]);
				}
			}
			catch(System.Exception ex) {
				throw MessageFormatter.CreateException("rsb:iterator", "Failed to acquire iterator semaphore.", ex, new object[0]);
			}
			// Slots come from the connection-wide pool, so loads on different queries of one
			// connection share one numbering.
			return pool.AcquireSlot();
		}
		/// <summary>
		/// Marks the slot Closed first and then returns the semaphore count, when the key still
		/// exists.
		/// </summary>
		private static void ReleaseIterator(EvdeFen.Sql.IDataConnection connection, string queryId, int slot) {
			System.Threading.Semaphore semaphore = null;
			string userConnection = connection.GetConnectionProperty("_userconnection");
			string key = userConnection + ":" + queryId;
			lock (semaphores) {
				if (semaphores.ContainsKey(key)) {
					semaphore = semaphores.Get(key);
				}
			}
			lock (slotPools) {
				if (slotPools.ContainsKey(userConnection)) {
					IteratorSlotPool pool = slotPools.Get(userConnection);
					pool.CloseSlot(slot);
				}
			}
			if (semaphore!= null) {
				semaphore.Release(1);
			}
		}
		/// <summary>
		/// Drops every semaphore whose key begins with this connection's prefix and empties its
		/// slot pool, so slot numbers start again at 0.
		/// </summary>
		public static void ResetConnectionState(EvdeFen.Sql.IDataConnection connection) {
			string userConnection = connection.GetConnectionProperty("_userconnection");
			KeyCursor cursor;
			string key;
			lock (semaphores) {
				cursor = semaphores.GetKeyEnumerator();
				while (cursor.MoveNext()) {
					key = (string)cursor.GetCurrent();
					if (key.StartsWith(userConnection + ":")) {
						semaphores.Remove(key);
					}
				}
			}
			lock (slotPools) {
				cursor = slotPools.GetKeyEnumerator();
				while (cursor.MoveNext()) {
					key = (string)cursor.GetCurrent();
					if (key == userConnection) {
						IteratorSlotPool pool = slotPools.Get(key);
						pool.Clear();
					}
				}
			}
		}
		/// <summary>
		/// Removes the query's semaphore and turns the connection's Reported slots back to Closed,
		/// which makes them available to AcquireSlot again; slots still in use are not changed.
		/// </summary>
		public static void CloseIterator(EvdeFen.Sql.IDataConnection connection, string queryId) {
			string userConnection = connection.GetConnectionProperty("_userconnection");
			string key = userConnection + ":" + queryId;
			lock (semaphores) {
				if (semaphores.ContainsKey(key)) {
					semaphores.Remove(key);
				}
			}
			lock (slotPools) {
				if (slotPools.ContainsKey(userConnection)) {
					slotPools.Get(userConnection).CloseAll();
				}
			}
		}
	}
}
