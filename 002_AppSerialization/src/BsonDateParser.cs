using System;
using System.Globalization;

namespace App.Serialization {
	/// <summary>
	/// The arguments of ISODate(...) and Timestamp(t, i) as BSON stores them.
	/// </summary>
	internal static class BsonDateParser {
		/// <summary>
		/// Milliseconds since 1970-01-01 UTC; a date with no offset is taken as UTC.
		/// </summary>
		public static long ParseIsoDate(string text) {
			DateTimeOffset date = DateTimeOffset.Parse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
			return date.ToUnixTimeMilliseconds();
		}

		/// <summary>
		/// "t, i": the seconds t in the high 32 bits and the increment i in the low 32 bits.
		/// </summary>
		public static long ParseTimestamp(string text) {
			string[] parts = TextHelper.Split(text, ",");
			long seconds = uint.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
			long increment = uint.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
			return seconds << 32 | increment;
		}
	}
}
