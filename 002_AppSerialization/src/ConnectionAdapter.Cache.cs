using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The connection's side of the metadata cache: the cache key of the connection and the cache store.
	/// </summary>
	internal partial class ConnectionAdapter {
		/// <summary>The base of the metadata cache key of the connection.</summary>
		public string Gm() {
			throw new NotImplementedException("issue 10: metadata cache (the cache key of a connection)");
		}

		/// <summary>True for a property of the OAuth sign-in.</summary>
		public bool Cs(string name) {
			throw new NotImplementedException("issue 10: metadata cache (the cache key of a connection)");
		}

		/// <summary>True for a property left out of the cache key.</summary>
		public bool Cd(string name) {
			throw new NotImplementedException("issue 10: metadata cache (the cache key of a connection)");
		}

		/// <summary>The connection to the metadata cache store.</summary>
		public MetadataConnection uq(bool create) {
			throw new NotImplementedException("issue 10: metadata cache (the cache store)");
		}
	}
}
