namespace App.Serialization {
	/// <summary>
	/// The kinds of metadata a cache holds and a MetadataSession is asked for.
	/// </summary>
	internal enum MetadataRequest {
		Catalogs,
		Schemas,
		Tables,
		Views,
		Procedures,
		Columns,
		Indexes,
		SPParameters
	}

	/// <summary>
	/// What a stored list covers: everything, or one catalog.
	/// </summary>
	internal enum RefreshMode {
		IncludesEverything,
		IncludesCatalog
	}
}
