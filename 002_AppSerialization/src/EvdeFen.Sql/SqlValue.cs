using System;
using System.Data;
using System.Globalization;

namespace EvdeFen.Sql {
	internal enum SqlValueType {
		NULL,
		STRING,
		NUMBER,
		BOOLEAN,
		DATETIME,
		BINARY
	}

	/// <summary>
	/// A typed value of a statement: a literal, a bound parameter or an evaluated constant.
	/// </summary>
	internal sealed class SqlValue {
		private readonly SqlValueType type;
		private readonly object value;

		public SqlValue(SqlValueType type, object value) {
			this.type = type;
			this.value = value;
		}

		/// <summary>
		/// The value of a bound parameter, typed by its .NET type.
		/// </summary>
		internal static SqlValue FromObject(object value) {
			if (value == null || value is DBNull) {
				return new SqlValue(SqlValueType.NULL, null);
			}
			if (value is bool) {
				return new SqlValue(SqlValueType.BOOLEAN, value);
			}
			if (value is DateTime) {
				return new SqlValue(SqlValueType.DATETIME, value);
			}
			if (value is byte[]) {
				return new SqlValue(SqlValueType.BINARY, value);
			}
			if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal) {
				return new SqlValue(SqlValueType.NUMBER, value);
			}
			return new SqlValue(SqlValueType.STRING, value);
		}

		public SqlValueType GetValueType() {
			return type;
		}

		public object GetOriginalValue() {
			return value;
		}

		/// <summary>
		/// The data type code of the value (the System.Data.DbType numbering, 16 = string).
		/// </summary>
		public int GetDataType() {
			switch (type) {
				case SqlValueType.STRING:
					return (int)DbType.String;
				case SqlValueType.BOOLEAN:
					return (int)DbType.Boolean;
				case SqlValueType.DATETIME:
					return (int)DbType.DateTime;
				case SqlValueType.BINARY:
					return (int)DbType.Binary;
				case SqlValueType.NUMBER:
					object number = GetNumber();
					if (number is long) {
						return (int)DbType.Int64;
					}
					if (number is double) {
						return (int)DbType.Double;
					}
					if (number is decimal) {
						return (int)DbType.Decimal;
					}
					return (int)DbType.Int32;
				default:
					return (int)DbType.Object;
			}
		}

		/// <summary>
		/// The value as a number: an int, a long, a decimal or a double. Text (a literal's digits) is
		/// read as the first of these that holds it; a boolean is 1 or 0.
		/// </summary>
		public object GetNumber() {
			string text = value as string;
			if (text != null) {
				int i;
				long l;
				decimal d;
				double f;
				if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) {
					return i;
				}
				if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) {
					return l;
				}
				if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) {
					return d;
				}
				if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) {
					return f;
				}
			}
			else if (value is bool) {
				return (bool)value ? 1 : 0;
			}
			else if (value is int || value is long || value is decimal || value is double) {
				return value;
			}
			else if (value is sbyte || value is byte || value is short || value is ushort) {
				return Convert.ToInt32(value, CultureInfo.InvariantCulture);
			}
			else if (value is uint || value is ulong) {
				return Convert.ToInt64(value, CultureInfo.InvariantCulture);
			}
			else if (value is float) {
				return Convert.ToDouble(value, CultureInfo.InvariantCulture);
			}
			throw new EvaluateException("The value '" + GetValueAsString("NULL") + "' is not a number.");
		}

		/// <summary>
		/// The value as text, or defaultValue for NULL.
		/// </summary>
		public string GetValueAsString(string defaultValue) {
			if (type == SqlValueType.NULL || value == null) {
				return defaultValue;
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
