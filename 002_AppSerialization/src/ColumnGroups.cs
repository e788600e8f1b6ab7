using System;
using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// Groups by key, with the key comparer given.
	/// </summary>
	internal class ColumnGroups<K, V> : Dictionary<K, V> {
		public ColumnGroups(IEqualityComparer<K> comparer) : base(comparer) {
		}
		/// <summary>
		/// The group under a key, or the default when there is none.
		/// </summary>
		public V Get(K key) {
			V value;
			return TryGetValue(key, out value) ? value : default(V);
		}
		/// <summary>
		/// Adds a group.
		/// </summary>
		public void Put(K key, V value) {
			Add(key, value);
		}
	}
}
