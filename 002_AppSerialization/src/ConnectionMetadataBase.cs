namespace App.Serialization {
	/// <summary>
	/// Base of the connection-settings catalogues.
	/// </summary>
	internal abstract class ConnectionMetadataBase {
	}
}
