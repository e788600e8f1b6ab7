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
	/// A page provider that loads its pending page keys in parallel, up to Capacity at once. Users
	/// lock on it while they read Capacity and Pending.
	/// </summary>
	internal sealed class SyncedProvider : IPageProvider {
		public int Capacity {
			get { throw new NotImplementedException("issue 12: synced provider capacity"); }
		}
		public ICollection<string> Pending {
			get { throw new NotImplementedException("issue 12: synced provider pending keys"); }
		}
		public NameTableMap<string, object> Attributes {
			get { throw new NotImplementedException("issue 12: synced provider attributes"); }
		}
		public EvdeFen.Sql.SQLQuery Request {
			get { throw new NotImplementedException("issue 12: synced provider query"); }
		}
		public void AddKey(string key) {
			throw new NotImplementedException("issue 12: synced provider page key");
		}
		public void Reset() {
			throw new NotImplementedException("issue 12: synced provider reset");
		}
		public bool HasMore() {
			throw new NotImplementedException("issue 12: synced provider has more");
		}
		public string GetCursorToken() {
			throw new NotImplementedException("issue 12: synced provider cursor token");
		}
		public WrappedList<MetadataRow> FetchPage() {
			throw new NotImplementedException("issue 12: synced provider fetch page");
		}
		public WrappedList<MetadataRow> PeekPage() {
			throw new NotImplementedException("issue 12: synced provider peek page");
		}
		public ColumnTable GetSchema() {
			throw new NotImplementedException("issue 12: synced provider schema");
		}
	}
}
