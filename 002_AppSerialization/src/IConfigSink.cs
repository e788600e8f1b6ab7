namespace App.Serialization {
	/// <summary>
	/// Receives what a config file holds, in order: jK begins a section (a null name for a brace
	/// group), jV gives a key, jp its value, and qr ends the open section.
	/// </summary>
	internal interface IConfigSink {
		void jK(string sectionName);
		void qr();
		void jV(string key);
		void jp(string value);
	}
}
