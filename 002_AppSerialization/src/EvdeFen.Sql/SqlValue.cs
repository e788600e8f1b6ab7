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
					if (value is long || value is ulong || value is uint) {
						return (int)DbType.Int64;
					}
					if (value is double || value is float) {
						return (int)DbType.Double;
					}
					if (value is decimal) {
						return (int)DbType.Decimal;
					}
					return (int)DbType.Int32;
				default:
					return (int)DbType.Object;
			}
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
