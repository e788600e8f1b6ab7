namespace App.Serialization {
	/// <summary>
	/// Joins key parts into one key, each part followed by a '\0', so ("a","bc") and ("ab","c")
	/// give different keys.
	/// </summary>
	internal sealed class KeyBuilder {
		private System.Text.StringBuilder key = new System.Text.StringBuilder();
		public void Append(string part) {
			key.Append(part).Append('\0');
		}
		public string Build() {
			return key.ToString();
		}
	}
}
