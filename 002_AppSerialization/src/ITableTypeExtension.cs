namespace App.Serialization {
	/// <summary>
	/// The table types and the view types a source reports.
	/// </summary>
	internal interface ITableTypeExtension {
	}
}
