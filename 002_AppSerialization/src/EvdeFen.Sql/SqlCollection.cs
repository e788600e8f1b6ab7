using System;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// An ordered list of statement parts (tables, columns, expressions, column definitions).
	/// </summary>
	internal class SqlCollection<T> {
		private List<T> items = new List<T>();

		public SqlCollection() {
		}

		public void Add(T item) {
			items.Add(item);
		}

		public int Size() {
			return items.Count;
		}

		public T Get(int index) {
			return items[index];
		}

		internal void Set(int index, T item) {
			items[index] = item;
		}

		public SqlCollectionEnum<T> GetEnumerator() {
			return new SqlCollectionEnum<T>(this);
		}

		/// <summary>
		/// A new collection holding a deep copy of every part that can be cloned.
		/// </summary>
		internal SqlCollection<T> CloneItems() {
			SqlCollection<T> copy = new SqlCollection<T>();
			foreach (T item in items) {
				ICloneable part = item as ICloneable;
				copy.Add(part != null ? (T)part.Clone() : item);
			}
			return copy;
		}
	}

	internal sealed class SqlCollectionEnum<T> : IDisposable {
		private readonly SqlCollection<T> collection;
		private int index = -1;

		public SqlCollectionEnum(SqlCollection<T> collection) {
			this.collection = collection;
		}

		public bool MoveNext() {
			if (index < collection.Size()) {
				index++;
			}
			return index < collection.Size();
		}

		public T Current {
			get {
				return collection.Get(index);
			}
		}

		public void Dispose() {
		}
	}
}
