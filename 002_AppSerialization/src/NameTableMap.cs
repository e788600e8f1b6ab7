using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// A dictionary whose Get gives the default value (null for references) for a missing key
	/// instead of throwing.
	/// </summary>
	internal class NameTableMap<K, V> : Dictionary<K, V> {
		public void Put(K key, V value) {
			this[key] = value;
		}
		public V Get(K key) {
			V value;
			TryGetValue(key, out value);
			return value;
		}
		/// <summary>
		/// The cursor walks a copy of the keys taken now, so entries may be removed while it runs.
		/// </summary>
		public KeyCursor GetKeyEnumerator() {
			WrappedList<object> keys = new WrappedList<object>();
			foreach (K key in Keys) {
				keys.Add(key);
			}
			return new KeyCursor(keys);
		}
	}

	/// <summary>
	/// Steps over a fixed set of keys: MoveNext first, then GetCurrent.
	/// </summary>
	internal sealed class KeyCursor {
		private ItemEnumerator<object> keys;
		public KeyCursor(WrappedList<object> keys) {
			this.keys = keys.CreateEnumerator();
		}
		public bool MoveNext() {
			return keys.MoveNext();
		}
		public object GetCurrent() {
			return keys.Current;
		}
	}
}
