using System;
using System.Data;

namespace App.Serialization {
	/// <summary>
	/// Default sizes of a type code when nothing else tells them (a constant, a formula): the
	/// column (display) size, the precision and the scale. Type codes are those of DbType
	/// (16 = String, 11 = Int32); text, binary and unknown types get size 2000.
	/// </summary>
	internal static class TypeSizeMapper {
		/// <summary>
		/// The default column size of a type: the characters its longest value takes.
		/// </summary>
		public static int GetDefaultSize(int dataType) {
			switch ((DbType)dataType) {
				case DbType.Boolean: return 1;
				case DbType.Byte: return 3;
				case DbType.SByte: return 4;
				case DbType.Int16: return 6;
				case DbType.UInt16: return 5;
				case DbType.Int32: return 11;
				case DbType.UInt32: return 10;
				case DbType.Int64: return 20;
				case DbType.UInt64: return 20;
				case DbType.Single: return 15;
				case DbType.Double: return 24;
				case DbType.Currency: return 21;
				case DbType.Decimal:
				case DbType.VarNumeric: return 40;
				case DbType.Date: return 10;
				case DbType.Time: return 8;
				case DbType.DateTime: return 23;
				case DbType.DateTime2: return 27;
				case DbType.DateTimeOffset: return 34;
				case DbType.Guid: return 36;
				default: return 2000;
			}
		}

		/// <summary>
		/// The precision of a type: its digits for a number, otherwise the column size given.
		/// </summary>
		public static int GetDefaultPrecision(int dataType, int size) {
			switch ((DbType)dataType) {
				case DbType.Boolean: return 1;
				case DbType.Byte:
				case DbType.SByte: return 3;
				case DbType.Int16:
				case DbType.UInt16: return 5;
				case DbType.Int32:
				case DbType.UInt32: return 10;
				case DbType.Int64: return 19;
				case DbType.UInt64: return 20;
				case DbType.Single: return 7;
				case DbType.Double: return 15;
				case DbType.Currency: return 19;
				case DbType.Decimal:
				case DbType.VarNumeric: return 38;
				default: return size;
			}
		}

		/// <summary>
		/// The scale of a type: digits after the point for a decimal number, fractional-second
		/// digits for a time stamp, otherwise 0.
		/// </summary>
		public static int GetDefaultScale(int dataType) {
			switch ((DbType)dataType) {
				case DbType.Currency: return 4;
				case DbType.Decimal:
				case DbType.VarNumeric: return 10;
				case DbType.DateTime: return 3;
				case DbType.DateTime2:
				case DbType.DateTimeOffset: return 7;
				default: return 0;
			}
		}
	}
}
