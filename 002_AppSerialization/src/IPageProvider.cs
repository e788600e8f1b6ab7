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
	/// ("CLIENTPAGE=offset:size") and each FetchPage loads the first one, the documents of the
	/// query's table at that offset in _id order, through the connection's session. A page shorter
	/// than its size ends the pages. Users lock on it while they read Capacity and Pending.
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
			EvdeFen.Sql.SqlTable table = request.GetQuery().GetStatement().GetTable();
			BsonElement command = WireProtocol.Element(null, 3, null);
			command.AddChild(WireProtocol.Element("find", 2, table.GetName()));
			BsonElement sort = WireProtocol.Element("sort", 3, null);
			sort.AddChild(WireProtocol.Element("_id", 16, 1));
			command.AddChild(sort);
			command.AddChild(WireProtocol.Element("skip", 16, offset));
			command.AddChild(WireProtocol.Element("limit", 16, size));
			command.AddChild(WireProtocol.Element("singleBatch", 8, true));
			string database = table.GetSchema() != null ? table.GetSchema() : connection.GetConnectionProperty("Database");
			BsonElement documents = connection.GetContext().RunCommand(database, command).FindChildByName("cursor").FindChildByName("firstBatch");
			WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
			for (int i = 0; i < documents.GetChildCount(); i++) {
				MetadataRow row = RowFactory.Create();
				BsonElement document = documents.GetChildAt(i);
				for (int j = 0; j < document.GetChildCount(); j++) {
					row.SetString(document.GetChildAt(j).Name, string.Concat(document.GetChildAt(j).Value));
				}
				rows.Add(row);
			}
			if (fetch && rows.GetItemCount() < size) {
				lock (this) {
					ended = true;
				}
			}
			return rows;
		}
	}
}
