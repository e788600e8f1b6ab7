using System;

namespace App.Serialization {
	/// <summary>
	/// The values of one row by position.
	/// </summary>
	internal class RowValues : WrappedList<object> {
		/// <summary>
		/// The value at a position.
		/// </summary>
		public object GetValue(int index) {
			return GetItemAt(index);
		}
	}
}
