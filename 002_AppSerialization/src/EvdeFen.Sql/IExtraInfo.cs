using System;
using System.Collections;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// Named extra values carried by a metadata record.
	/// </summary>
	internal interface IExtraInfo {
		string[] ListExtraInfoNames();
		string GetExtraInfo(string name);
	}

	/// <summary>
	/// Keeps a record's extra info as ordered name/value pairs. A list is read as
	/// [name1, value1, name2, value2, ...]; a Hashtable as name -> value.
	/// </summary>
	internal abstract class ExtraInfoBase : IExtraInfo {
		private readonly List<string> names = new List<string>();
		private readonly List<string> values = new List<string>();
		protected ExtraInfoBase(IList<string> extraInfo) {
			if (extraInfo != null) {
				for (int i = 0; i < extraInfo.Count; i += 2) {
					Set(extraInfo[i], i + 1 < extraInfo.Count ? extraInfo[i + 1] : null);
				}
			}
		}
		protected ExtraInfoBase(Hashtable extraInfo) {
			if (extraInfo != null) {
				foreach (DictionaryEntry entry in extraInfo) {
					Set(Convert.ToString(entry.Key), entry.Value == null ? null : Convert.ToString(entry.Value));
				}
			}
		}
		private void Set(string name, string value) {
			int index = names.IndexOf(name);
			if (index < 0) {
				names.Add(name);
				values.Add(value);
			} else {
				values[index] = value;
			}
		}
		public string[] ListExtraInfoNames() {
			return names.ToArray();
		}
		public string GetExtraInfo(string name) {
			int index = names.IndexOf(name);
			return index < 0 ? null : values[index];
		}
	}
}
