using System;
using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// A source of pages of rows, driven by keys.
	/// </summary>
	internal interface IPageSource {
		void AddKey(string key);
		void Reset();
		bool HasMore();
		string GetCursorToken();
		WrappedList<MetadataRow> FetchPage();
		WrappedList<MetadataRow> PeekPage();
		ColumnTable GetSchema();
	}

	/// <summary>
	/// A page source for one query, with attributes its users set.
	/// </summary>
	internal interface IPageProvider : IPageSource {
		NameTableMap<string, object> Attributes { get; }
		EvdeFen.Sql.SQLQuery Request { get; }
	}

	/// <summary>
	/// Base of the paging cursors.
	/// </summary>
	internal abstract class PagingBase {
	}

	/// <summary>
	/// The page provider of a query on a collection: it holds up to Capacity pending page keys
	/// ("CLIENTPAGE=offset:size") and each FetchPage loads the first one: the rows of the query
	/// (its WHERE and columns, in its ORDER BY or else _id order) at that offset, run through the
	/// connection. A page shorter than its size ends the pages. Users lock on it while they read
	/// Capacity and Pending.
	/// </summary>
	internal sealed class SyncedProvider : IPageProvider {
		private readonly ConnectionAdapter connection;
		private readonly EvdeFen.Sql.SQLQuery request;
		private readonly int capacity;
		private readonly List<string> pending = new List<string>();
		private readonly NameTableMap<string, object> attributes = new NameTableMap<string, object>();
		private bool ended;
		public SyncedProvider(ConnectionAdapter connection, EvdeFen.Sql.SQLQuery request, int capacity) {
			this.connection = connection;
			this.request = request;
			this.capacity = capacity;
		}
		public int Capacity {
			get { return capacity; }
		}
		public ICollection<string> Pending {
			get { return pending; }
		}
		public NameTableMap<string, object> Attributes {
			get { return attributes; }
		}
		public EvdeFen.Sql.SQLQuery Request {
			get { return request; }
		}
		public void AddKey(string key) {
			lock (this) {
				pending.Add(key);
			}
		}
		public void Reset() {
			lock (this) {
				pending.Clear();
				ended = false;
			}
		}
		public bool HasMore() {
			lock (this) {
				return !ended && pending.Count > 0;
			}
		}
		/// <summary>
		/// The key of the next page, or null when none is pending.
		/// </summary>
		public string GetCursorToken() {
			lock (this) {
				return pending.Count > 0 ? pending[0] : null;
			}
		}
		public WrappedList<MetadataRow> FetchPage() {
			string key;
			lock (this) {
				key = pending[0];
				pending.RemoveAt(0);
			}
			return LoadPage(key, true);
		}
		public WrappedList<MetadataRow> PeekPage() {
			return LoadPage(GetCursorToken(), false);
		}
		public ColumnTable GetSchema() {
			EvdeFen.Sql.SqlTable table = request.GetQuery().GetStatement().GetTable();
			return new ColumnTable(connection.GetTableColumns(table.GetCatalog(), table.GetSchema(), table.GetName(), new LoadOptions()));
		}
		private WrappedList<MetadataRow> LoadPage(string key, bool fetch) {
			string[] page = key.Substring(key.IndexOf('=') + 1).Split(':');
			int offset = DataConvert.ToInt(page[0], 0);
			int size = DataConvert.ToInt(page[1], 0);
			EvdeFen.Sql.SqlQueryStatement select = (EvdeFen.Sql.SqlQueryStatement)request.GetQuery().GetStatement().Clone();
			if (select.GetOrderBy().Size() == 0) {
				select.GetOrderBy().Add(new EvdeFen.Sql.SqlOrderSpec(new EvdeFen.Sql.SqlGeneralColumn("_id"), false));
			}
			select.SetOffset(offset);
			select.SetLimit(size);
			EvdeFen.Sql.IResultSet result = connection.ExecuteQuery(select, null);
			EvdeFen.Sql.ColumnInfo[] columns = result.GetMetadata();
			WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
			while (result.Next()) {
				MetadataRow row = RowFactory.Create();
				for (int i = 0; i < columns.Length; i++) {
					row.SetString(columns[i].GetColumnName(), string.Concat(result.GetValue(i)));
				}
				rows.Add(row);
			}
			result.Close();
			if (fetch && rows.GetItemCount() < size) {
				lock (this) {
					ended = true;
				}
			}
			return rows;
		}
	}
}
