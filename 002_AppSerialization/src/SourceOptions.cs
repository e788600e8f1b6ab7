using System;
using System.Collections.Generic;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The evaluation context of a select over one source: the connection, the source table, the
	/// select columns, the source's column metadata and the options set for the evaluation.
	/// </summary>
	internal class SourceOptions : FormulaEvaluationContext {
		protected internal readonly ConnectionAdapter connection;
		protected internal readonly SqlTable table;
		protected internal readonly SqlCollection<SqlColumn> columns;
		protected internal readonly ColumnInfo[] metadata;
		protected internal readonly Dictionary<string, string> options = new Dictionary<string, string>();

		public SourceOptions(ConnectionAdapter connection, SqlTable table, SqlCollection<SqlColumn> columns, ColumnInfo[] metadata) {
			this.connection = connection;
			this.table = table;
			this.columns = columns;
			this.metadata = metadata;
		}

		/// <summary>
		/// Sets an evaluation option (e.g. SourceResolvesFunctions).
		/// </summary>
		public void SetOption(string option, string value) {
			options[option] = value;
		}

		/// <summary>
		/// The metadata of a source column: the first column of the source metadata whose name
		/// equals the column's name, ignoring case; null when there is none.
		/// </summary>
		public override ColumnInfo GetMetadata(SqlColumn column) {
			if (metadata == null) {
				return null;
			}
			foreach (ColumnInfo info in metadata) {
				if (DataConvert.EqualsIgnoreCase(info.GetColumnName(), column.GetColumnName())) {
					return info;
				}
			}
			return null;
		}
	}
}
