namespace App.Serialization {
	/// <summary>
	/// Receives the events of a decoded document: BeginElement(name, type), then the value event for
	/// that type (WriteName carries text values) or the child elements, then CloseElement(name).
	/// </summary>
	internal interface ReadOptions {
		void WriteName(string value);
		void CloseElement(string name);
		void WriteReference(int type, string value);
		void BeginElement(string name, int type);
		void WriteInt64(long value);
		void WriteInt32(int value);
		void WriteDecimal(decimal? value);
		void WriteDouble(double? value);
		void WriteBoolean(bool value);
	}
}
