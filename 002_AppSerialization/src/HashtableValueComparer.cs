/*
 * Compares string keys by the int ranks a hashtable holds for them, and adds every key of that
 * table to the base collection as its items.
 */
namespace App.Serialization {
	internal sealed class HashtableValueComparer : RecordCollectionBase<string> {
		private System.Collections.Hashtable ranks = null;
		public HashtableValueComparer(System.Collections.Hashtable ranks) : base (new string[0]) {
			foreach (object key in ranks.Keys) {
				items.Add((string)key);
			}
			this.ranks = ranks;
		}
		/// <summary>
		/// Ranks 2 and 5 give -1 and equal ranks give 0; for a key absent from the table the
		/// indexer returns null and the int cast throws.
		/// </summary>
		public override int CompareTables(string left, string right) {
			int leftRank = (int)ranks[left];
			int rightRank = (int)ranks[right];
			int result;
			if (leftRank > rightRank) {
				result = 1;
			}
			else if (leftRank < rightRank) {
				result = -1;
			}
			else {
				result = 0;
			}
			return result;
		}
		protected internal override string GetKeyName(string value) {
			return null;
		}
	}
}
