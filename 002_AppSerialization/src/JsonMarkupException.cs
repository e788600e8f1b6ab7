namespace App.Serialization {
	/// <summary>
	/// Text that MarkupParser can not read.
	/// </summary>
	internal sealed class JsonMarkupException : DataException {
		public JsonMarkupException(string message) : base("JSON", message) {
		}
	}
}
