namespace App.Serialization {
	/// <summary>
	/// The options of a column lookup (ConnectionAdapter.GetTableColumns).
	/// </summary>
	internal sealed class LoadOptions {
	}
}
