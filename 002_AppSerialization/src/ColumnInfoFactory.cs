using System;
using System.Collections;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Builds columns from text descriptions (XSD type names, sizes as text) and gives the XSD type
	/// name of a data type code.
	/// </summary>
	internal static class ColumnInfoFactory {
		/// <summary>
		/// Data type codes (System.Data.DbType numbering) and their XSD type names; the first entry
		/// with a name is the code that name reads as.
		/// </summary>
		private static readonly object[] XsdTypes = new object[] {
			16, "string", 11, "int", 12, "long", 10, "short", 2, "unsignedByte", 14, "byte", 3, "boolean",
			6, "datetime", 5, "date", 17, "time", 7, "decimal", 4, "decimal", 8, "double", 15, "float",
			1, "base64Binary", 0, "string", 9, "string", 13, "string"
		};
		public static string ToXsdType(int dataType) {
			for (int i = 0; i < XsdTypes.Length; i += 2) {
				if ((int) XsdTypes[i] == dataType) {
					return (string) XsdTypes[i + 1];
				}
			}
			return "string";
		}
		/// <summary>
		/// A column from its description. typeName is an XSD type name (an unknown one reads as
		/// string); size, precision and scale are numbers as text (empty reads as 0).
		/// </summary>
		public static ColumnInfo CreateColumn(string catalogName, string schemaName, string tableName, string columnName, string size, int ordinal, string typeName, bool isKey, bool isNullable, string description, string precision, string scale, string reference, bool isReadonly, string dataTypeName, bool isAutoIncrement) {
			int dataType = DataTypeEnum.String;
			for (int i = 0; i < XsdTypes.Length; i += 2) {
				if (string.Equals((string) XsdTypes[i + 1], typeName, StringComparison.OrdinalIgnoreCase)) {
					dataType = (int) XsdTypes[i];
					break;
				}
			}
			return new ColumnInfo(ordinal, catalogName, schemaName, tableName, columnName, dataType, DataConvert.ToInt(size, 0), DataConvert.ToInt(precision, 0), DataConvert.ToInt(scale, 0), false, false, false, isNullable, isReadonly, isKey, isAutoIncrement, description, reference, (Hashtable) null);
		}
	}
}
