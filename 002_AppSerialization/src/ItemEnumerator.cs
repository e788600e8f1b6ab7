using System.Collections;
using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// Enumerates a WrappedList by index, so it sees the list as it is at each step.
	/// </summary>
	public sealed class ItemEnumerator<T> : IEnumerator<T> {
		private WrappedList<T> list;
		private int position = -1;
		public ItemEnumerator(WrappedList<T> list) {
			this.list = list;
		}
		public bool MoveNext() {
			if (position < list.GetItemCount()) {
				position++;
			}
			return position < list.GetItemCount();
		}
		public T Current {
			get {
				return list.GetItemAt(position);
			}
		}
		object IEnumerator.Current {
			get {
				return Current;
			}
		}
		public void Reset() {
			position = -1;
		}
		public void Dispose() {
		}
	}
}
