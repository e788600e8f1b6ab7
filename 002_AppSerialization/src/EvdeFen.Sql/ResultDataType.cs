using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// The type a formula yields: type code, column size, precision and scale.
	/// </summary>
	internal sealed class ResultDataType {
		public int DataType;
		public int ColumnSize;
		public int Precision;
		public int Scale;
	}
}
