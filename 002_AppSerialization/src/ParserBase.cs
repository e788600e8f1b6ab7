namespace App.Serialization {
	/// <summary>
	/// A reader of text: ProcessChars hands on the characters from start up to, not including, end.
	/// </summary>
	internal interface ParserBase {
		void ProcessChars(char[] chars, int start, int end);
	}
}
