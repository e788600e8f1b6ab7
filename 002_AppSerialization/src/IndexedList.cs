namespace App.Serialization {
	/// <summary>
	/// A list with positional get and set; SetAt takes the value first, then the index.
	/// </summary>
	internal sealed class IndexedList<T> : WrappedList<T> {
		public int Size() {
			return GetItemCount();
		}
		public T GetAt(int index) {
			return GetItemAt(index);
		}
		public void SetAt(T value, int index) {
			SetItemAt(index, value);
		}
	}
}
