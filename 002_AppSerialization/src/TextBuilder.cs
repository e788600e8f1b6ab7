namespace App.Serialization {
	/// <summary>
	/// A growable text buffer. Append returns the builder, so calls can be chained.
	/// </summary>
	internal sealed class TextBuilder {
		private System.Text.StringBuilder text;
		public TextBuilder() {
			text = new System.Text.StringBuilder();
		}
		public TextBuilder(int capacity) {
			text = new System.Text.StringBuilder(capacity);
		}
		public TextBuilder Append(char value) {
			text.Append(value);
			return this;
		}
		public TextBuilder Append(string value) {
			text.Append(value);
			return this;
		}
		public void SetLength(int length) {
			text.Length = length;
		}
		public int Length() {
			return text.Length;
		}
		public override string ToString() {
			return text.ToString();
		}
	}
}
