using System.Text;

namespace App.Serialization {
	/// <summary>
	/// Turns bytes into characters for a parser. The UTF-8 decoder keeps its state between calls, so a
	/// character whose bytes are split across two reads comes out whole.
	/// </summary>
	internal sealed class ParseBuffer {
		private char[] chars;
		private Decoder decoder;
		private ParserBase parser;

		public ParseBuffer(int size, ParserBase parser) {
			this.chars = new char[size];
			this.decoder = Encoding.UTF8.GetDecoder();
			this.parser = parser;
		}

		/// <summary>
		/// Decodes count bytes from offset and passes the characters on.
		/// </summary>
		public void Decode(byte[] buf, int offset, int count) {
			while (count > 0) {
				int bytesUsed;
				int charsUsed;
				bool completed;
				decoder.Convert(buf, offset, count, chars, 0, chars.Length, false, out bytesUsed, out charsUsed, out completed);
				parser.ProcessChars(chars, 0, charsUsed);
				offset += bytesUsed;
				count -= bytesUsed;
			}
		}
	}
}
