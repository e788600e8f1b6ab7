using System;
using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// A row of text values by column name (names without regard to case).
	/// </summary>
	internal class MetadataRow {
		private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The value under this name, or null.
		/// </summary>
		public string GetString(string name) {
			string value;
			return values.TryGetValue(name, out value) ? value : null;
		}
		public void SetString(string name, string value) {
			values[name] = value;
		}
	}

	internal static class RowFactory {
		public static MetadataRow Create() {
			return new MetadataRow();
		}
	}
}
