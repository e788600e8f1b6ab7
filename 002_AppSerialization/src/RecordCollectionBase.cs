using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// A list of records looked up by index or by key name, filtered by LIKE patterns on named
	/// fields, and ordered by CompareTables (the collection is the IComparer of its items).
	/// </summary>
	internal abstract class RecordCollectionBase<T> : IComparer<T> {
		protected internal WrappedList<T> items;
		protected RecordCollectionBase(T[] items) {
			this.items = new WrappedList<T>();
			this.items.AddRange(items);
		}
		public abstract int CompareTables(T first, T second);
		protected internal abstract string GetKeyName(T item);
		int IComparer<T>.Compare(T first, T second) {
			return CompareTables(first, second);
		}
		public int GetCount() {
			return items.GetItemCount();
		}
		public T GetItem(int index) {
			if (index < 0 || index >= items.GetItemCount()) {
				ThrowInvalidIndex(index);
			}
			return items.GetItemAt(index);
		}
		/// <summary>
		/// The first item whose key name equals the name, ignoring case.
		/// </summary>
		public T GetItemByName(string name) {
			for (int i = 0; i < items.GetItemCount(); i++) {
				if (CompareNames(GetKeyName(items.GetItemAt(i)), name) == 0) {
					return items.GetItemAt(i);
				}
			}
			ThrowInvalidName(name);
			return default(T);
		}
		/// <summary>
		/// Ordinal comparison ignoring case; null sorts first.
		/// </summary>
		protected internal int CompareNames(string first, string second) {
			return string.Compare(first, second, System.StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// A null pattern shows every row; otherwise the field's value must match the pattern,
		/// where '%' stands for any run of characters and '_' for one, ignoring case.
		/// </summary>
		protected internal virtual bool IsRowVisible(T item, int filterType, string pattern, string fieldName) {
			if (pattern == null) {
				return true;
			}
			string value = GetFieldValue(item, fieldName);
			return value != null && DataConvert.Like(value, pattern);
		}
		protected internal virtual string GetFieldValue(T item, string fieldName) {
			return GetKeyName(item);
		}
		public virtual string GetExtraInfoByIndex(int index, string name) {
			return null;
		}
		public virtual string GetExtraInfoByName(string itemName, string name) {
			return null;
		}
		public virtual string[] ListExtraInfoNamesByIndex(int index, string name) {
			return new string[0];
		}
		public virtual string[] ListExtraInfoNamesByName(string itemName) {
			return new string[0];
		}
		protected internal virtual void ThrowInvalidIndex(int index) {
			throw new DataException("", MessageFormatter.Format("Invalid index [{0}].", index));
		}
		protected internal virtual void ThrowInvalidName(string name) {
			throw new DataException("", MessageFormatter.Format("Invalid name '{0}'", name));
		}
	}
}
