using System;
using System.Data;

namespace EvdeFen.Sql {
	/// <summary>
	/// Splits SQL text into tokens: words, numbers, 'string' literals (quotes kept, '' inside) and
	/// single characters. Whitespace separates tokens and is dropped.
	/// </summary>
	internal class SqlTokenizer {
		private readonly string text;
		private int position;
		private string peeked;

		public SqlTokenizer(string text) {
			this.text = text;
		}

		/// <summary>
		/// The next token, or null at the end of the text.
		/// </summary>
		public string NextToken() {
			string token = PeekToken();
			peeked = null;
			return token;
		}

		/// <summary>
		/// The next token without consuming it, or null at the end of the text.
		/// </summary>
		public string PeekToken() {
			if (peeked == null) {
				peeked = ReadToken();
			}
			return peeked;
		}

		private string ReadToken() {
			while (position < text.Length && char.IsWhiteSpace(text[position])) {
				position++;
			}
			if (position >= text.Length) {
				return null;
			}
			int start = position;
			char c = text[position];
			if (char.IsLetter(c) || c == '_') {
				while (position < text.Length && IsWordChar(text[position])) {
					position++;
				}
			}
			else if (char.IsDigit(c) || (c == '.' && position + 1 < text.Length && char.IsDigit(text[position + 1]))) {
				ReadNumber();
			}
			else if (c == '\'') {
				ReadQuoted('\'');
			}
			else {
				position++;
			}
			return text.Substring(start, position - start);
		}

		private static bool IsWordChar(char c) {
			return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';
		}

		private void ReadNumber() {
			while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.')) {
				position++;
			}
		}

		/// <summary>
		/// Reads up to the closing character; a doubled closing character stands for itself.
		/// </summary>
		private void ReadQuoted(char close) {
			int start = position;
			position++;
			while (true) {
				if (position >= text.Length) {
					throw new SyntaxErrorException("Unclosed quote at position " + start + " in: " + text);
				}
				if (text[position] == close) {
					if (position + 1 < text.Length && text[position + 1] == close) {
						position += 2;
						continue;
					}
					position++;
					return;
				}
				position++;
			}
		}
	}
}
