namespace App.Serialization {
	/// <summary>
	/// A message catalogue: the text for a key in a language.
	/// </summary>
	internal interface ErrorCatalogBase {
		string Translate(string language, string key);
	}
}
