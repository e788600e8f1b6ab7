using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The column metadata of a source result, as a QueryExecutor reads it.
	/// </summary>
	internal sealed class MetadataWrapper {
		private readonly ColumnInfo[] columns;

		public MetadataWrapper(ColumnInfo[] columns) {
			this.columns = columns;
		}

		public ColumnInfo[] GetColumns() {
			return columns;
		}
	}
}
