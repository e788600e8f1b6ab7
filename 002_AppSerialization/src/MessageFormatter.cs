using System;
using System.Globalization;

namespace App.Serialization {
	/// <summary>
	/// Formats messages ({0}-style placeholders, invariant culture) and builds the DataException
	/// to throw with them.
	/// </summary>
	internal static class MessageFormatter {
		public static string Format(string format, params object[] args) {
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}
		public static Exception CreateException(string category, string format, object[] args) {
			return new DataException(category, Format(format, args));
		}
		public static Exception CreateException(string category, string format, Exception inner, object[] args) {
			return new DataException(category, Format(format, args), inner);
		}
		/// <summary>
		/// The category is left empty; a null inner error gives an exception without one.
		/// </summary>
		public static Exception CreateException(Exception inner, string format, object[] args) {
			return new DataException("", Format(format, args), inner);
		}
	}
}
