namespace App.Serialization {
	/// <summary>
	/// Receives what a config file holds, in order: BeginSection begins a section (a null name for a brace
	/// group), SetKey gives a key, SetValue its value, and EndSection ends the open section.
	/// </summary>
	internal interface IConfigSink {
		void BeginSection(string sectionName);
		void EndSection();
		void SetKey(string key);
		void SetValue(string value);
	}
}
