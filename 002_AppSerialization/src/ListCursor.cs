namespace App.Serialization {
	/// <summary>
	/// Steps over a list of documents: MoveNext first, then GetCurrent.
	/// </summary>
	internal sealed class ListCursor {
		private WrappedList<BsonElement> rows;
		private int position = -1;
		public ListCursor(WrappedList<BsonElement> rows) {
			this.rows = rows;
		}
		public bool MoveNext() {
			if (position < rows.GetItemCount()) {
				position++;
			}
			return position < rows.GetItemCount();
		}
		public BsonElement GetCurrent() {
			return rows.GetItemAt(position);
		}
	}
}
