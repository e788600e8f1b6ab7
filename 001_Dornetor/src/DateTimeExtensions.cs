using System;
using System.Globalization;

namespace Dornetor
{
	public static class DateTimeExtensions
	{
		/// <summary>
		/// ISO-8601 text (yyyy-MM-ddTHH:mm:ss.fffffff) that SQL Server reads the same under every language setting.
		/// </summary>
		public static string ToISOString(this DateTime value)
		{
			return value.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// ISO-8601 text with the offset (yyyy-MM-ddTHH:mm:ss.fffffffzzz).
		/// </summary>
		public static string ToISOString(this DateTimeOffset value)
		{
			return value.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
		}
	}
}
