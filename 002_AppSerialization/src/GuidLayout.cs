namespace App.Serialization {
	/// <summary>
	/// Byte orders of a GUID stored as binary data (QueryHelpers.ReorderGuidBytes).
	/// </summary>
	internal enum GuidLayout {
		JAVA,
		NETLOCAL,
		DOTNET,
		PYTHON
	}
}
