using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Serialization {
	/// <summary>
	/// Conversions and string tests shared by the provider. Parsing uses the invariant culture.
	/// </summary>
	internal static class DataConvert {
		public static bool IsNullOrEmpty(string text) {
			return string.IsNullOrEmpty(text);
		}
		public static bool IsBlank(string text) {
			return string.IsNullOrWhiteSpace(text);
		}
		public static bool EqualsIgnoreCase(string left, string right) {
			return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
		}
		public static bool StringEquals(string left, string right) {
			return string.Equals(left, right, StringComparison.Ordinal);
		}
		/// <summary>
		/// Index of the text in the array ignoring case, or -1 (also for a null array).
		/// </summary>
		public static int IndexOfIgnoreCase(string[] values, string text) {
			if (values == null) {
				return -1;
			}
			for (int i = 0; i < values.Length; i++) {
				if (EqualsIgnoreCase(values[i], text)) {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// Null or empty text gives the default; text that is not a number raises DataException.
		/// </summary>
		public static int ToInt(string text, int defaultValue) {
			if (IsNullOrEmpty(text)) {
				return defaultValue;
			}
			int value;
			if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
				throw new DataException("DataConvert", "Invalid integer value [" + text + "].");
			}
			return value;
		}
		/// <summary>
		/// As ToInt, for 64-bit values.
		/// </summary>
		public static long ToLong(string text, long defaultValue) {
			if (IsNullOrEmpty(text)) {
				return defaultValue;
			}
			long value;
			if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
				throw new DataException("DataConvert", "Invalid integer value [" + text + "].");
			}
			return value;
		}
		/// <summary>
		/// Accepts true/false and 1/0, ignoring case; anything else gives the default.
		/// </summary>
		public static bool ToBoolean(string text, bool defaultValue) {
			if (IsNullOrEmpty(text)) {
				return defaultValue;
			}
			string value = text.Trim();
			if (EqualsIgnoreCase(value, "true") || value == "1") {
				return true;
			}
			if (EqualsIgnoreCase(value, "false") || value == "0") {
				return false;
			}
			return defaultValue;
		}
		public static string IntToString(int value) {
			return value.ToString(CultureInfo.InvariantCulture);
		}
		public static string GetExceptionMessage(Exception error) {
			return error.Message;
		}
		/// <summary>
		/// True when the error or any of its inner errors is of the given type.
		/// </summary>
		public static bool HasCause(Exception error, Type type) {
			for (Exception current = error; current != null; current = current.InnerException) {
				if (type.IsInstanceOfType(current)) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// The UTF-8 bytes of the text.
		/// </summary>
		public static byte[] ToUtf8Bytes(string text) {
			return Encoding.UTF8.GetBytes(text);
		}
		/// <summary>
		/// Each byte as two hex digits, given as ASCII bytes; lower case unless upperCase is set.
		/// </summary>
		public static byte[] ToHexBytes(byte[] data, bool upperCase) {
			return Encoding.ASCII.GetBytes(upperCase ? Convert.ToHexString(data) : Convert.ToHexStringLower(data));
		}
		/// <summary>
		/// Escapes &amp;, &lt; and &gt;, and the apostrophe or double quote when asked.
		/// </summary>
		public static string EscapeXml(string text, bool escapeApostrophe, bool escapeQuote) {
			if (text == null) {
				return null;
			}
			StringBuilder result = new StringBuilder(text.Length);
			foreach (char ch in text) {
				if (ch == '&') {
					result.Append("&amp;");
				} else if (ch == '<') {
					result.Append("&lt;");
				} else if (ch == '>') {
					result.Append("&gt;");
				} else if (ch == '\'' && escapeApostrophe) {
					result.Append("&apos;");
				} else if (ch == '"' && escapeQuote) {
					result.Append("&quot;");
				} else {
					result.Append(ch);
				}
			}
			return result.ToString();
		}
		/// <summary>
		/// XML-escapes text for an element or a double-quoted attribute; null gives "".
		/// </summary>
		public static string EscapeXmlText(string text) {
			if (text == null) {
				return "";
			}
			return EscapeXml(text, false, true);
		}
		/// <summary>
		/// A name of letters, digits, '_', '.' and '$' is kept as it is; any other is put in
		/// brackets, with ']' doubled.
		/// </summary>
		public static string EscapeIdentifier(string name) {
			foreach (char ch in name) {
				if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '$') {
					return Dornetor.SqlTools.ToSafeIdentifier(name);
				}
			}
			return name;
		}
		/// <summary>
		/// The separator the path uses last ("/" or "\"), or the system's when it has none.
		/// </summary>
		public static string GetPathSeparator(string path) {
			if (path.LastIndexOf('\\') > path.LastIndexOf('/')) {
				return "\\";
			}
			if (path.LastIndexOf('/') >= 0) {
				return "/";
			}
			return Path.DirectorySeparatorChar.ToString();
		}
		/// <summary>
		/// The part of the path after its last "/" or "\".
		/// </summary>
		public static string GetFileName(string path) {
			return path.Substring(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1);
		}
		public static string CombinePath(string directory, string fileName) {
			return Path.Combine(directory, fileName);
		}
		public static void WriteFile(string content, string path) {
			File.WriteAllText(path, content);
		}

		/// <summary>
		/// A result value converted to a data type code (DbType numbering); a date code turns
		/// milliseconds into a UTC DateTime; other codes leave it as it is.
		/// </summary>
		public static object ToDataType(object value, int dataType) {
			if (value == null) {
				return null;
			}
			CultureInfo invariant = CultureInfo.InvariantCulture;
			switch (dataType) {
				case 3: return Convert.ToBoolean(value, invariant);
				case 6: return value is long ? (object)new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)value) : value;
				case 7: return Convert.ToDecimal(value, invariant);
				case 8: return Convert.ToDouble(value, invariant);
				case 11: return Convert.ToInt32(value, invariant);
				case 12: return Convert.ToInt64(value, invariant);
				case 16: return Convert.ToString(value, invariant);
			}
			return value;
		}

		/// <summary>The anchored regular expression of a LIKE pattern ('%' any run of characters, '_' one).</summary>
		public static string LikePattern(string like) {
			return "^" + Regex.Escape(like).Replace("%", ".*").Replace("_", ".") + "$";
		}

		/// <summary>Whether the text matches the LIKE pattern, ignoring case.</summary>
		public static bool Like(string value, string pattern) {
			return Regex.IsMatch(value, LikePattern(pattern), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}
	}
}
