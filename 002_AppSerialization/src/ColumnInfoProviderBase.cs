using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Works out the result-column metadata of a select-list column.
	/// </summary>
	internal abstract class ColumnInfoProviderBase {
		public abstract ColumnInfo GetColumnInfo(SqlTable context, SqlColumn column);
	}
}
