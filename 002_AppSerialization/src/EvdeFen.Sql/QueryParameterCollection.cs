using System;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// The values bound to a statement's parameters, by position and by name.
	/// </summary>
	internal class QueryParameterCollection {
		private readonly List<QueryParameter> items = new List<QueryParameter>();

		public QueryParameterCollection() {
		}

		public void Add(QueryParameter parameter) {
			items.Add(parameter);
		}

		public int Size() {
			return items.Count;
		}

		public QueryParameter Get(int index) {
			return items[index];
		}

		/// <summary>
		/// The parameter of that name (case-insensitive), or null.
		/// </summary>
		internal QueryParameter Find(string name) {
			foreach (QueryParameter parameter in items) {
				if (string.Equals(parameter.GetName(), name, StringComparison.OrdinalIgnoreCase)) {
					return parameter;
				}
			}
			return null;
		}
	}

	internal class QueryParameter {
		private readonly string name;
		private object value;
		private string datetimeFormat;

		public QueryParameter(string name, object value) {
			this.name = name;
			this.value = value;
		}

		internal string GetName() {
			return name;
		}

		internal object GetValue() {
			return value;
		}

		public void SetValue(object value) {
			this.value = value;
		}

		/// <summary>
		/// The format of date-time values given as text (the connection's source format).
		/// </summary>
		public void SetDatetimeFormat(string format) {
			this.datetimeFormat = format;
		}
	}
}
