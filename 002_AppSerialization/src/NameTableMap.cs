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
			object[] keys = new object[Count];
			int index = 0;
			foreach (K key in Keys) {
				keys[index++] = key;
			}
			return new KeyCursor(keys);
		}
	}

	/// <summary>
	/// Steps over a fixed set of keys: MoveNext first, then GetCurrent.
	/// </summary>
	internal sealed class KeyCursor {
		private object[] keys;
		private int position = -1;
		public KeyCursor(object[] keys) {
			this.keys = keys;
		}
		public bool MoveNext() {
			if (position < keys.Length) {
				position++;
			}
			return position < keys.Length;
		}
		public object GetCurrent() {
			return keys[position];
		}
	}
}
