namespace App.Serialization {
	/// <summary>
	/// The language of the messages, and errors made from a catalogue's text.
	/// </summary>
	internal static class Localizer {
		public static string CurrentLanguage = "en";

		/// <summary>
		/// The key translated by the catalogue and formatted with the arguments; the catalogue's
		/// class name is the error's category.
		/// </summary>
		public static DataException CreateError(ErrorCatalogBase catalog, string language, string key, object[] args) {
			string text = catalog.Translate(language, key);
			return new DataException(catalog.GetType().Name, MessageFormatter.Format(text, args));
		}
	}
}
