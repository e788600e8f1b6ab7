namespace App.Serialization {
	/// <summary>
	/// Steps over a list of documents: MoveNext first, then GetCurrent.
	/// </summary>
	internal sealed class ListCursor {
		private ItemEnumerator<BsonElement> rows;
		public ListCursor(WrappedList<BsonElement> rows) {
			this.rows = rows.CreateEnumerator();
		}
		public bool MoveNext() {
			return rows.MoveNext();
		}
		public BsonElement GetCurrent() {
			return rows.Current;
		}
	}
}
