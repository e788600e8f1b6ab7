namespace App.Serialization {
	/// <summary>
	/// A reader that takes text one character at a time; ProcessChars hands on the characters from
	/// start up to, not including, end.
	/// </summary>
	internal interface ParserBase {
		void ProcessChar(char ch);
		void ProcessChars(char[] chars, int start, int end);
	}
}
