namespace App.Serialization {
	internal static class TextHelper {
		public static string[] Split(string text, string separator) {
			return text.Split(new string[] { separator }, System.StringSplitOptions.None);
		}
		/// <summary>
		/// The characters from start up to, not including, end.
		/// </summary>
		public static string Substring(string text, int start, int end) {
			return text.Substring(start, end - start);
		}
	}
}
