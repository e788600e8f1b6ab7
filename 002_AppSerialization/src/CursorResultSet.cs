using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The rows of a server cursor, read through the response reader. The first statusCount values
	/// of a row are the reply's status fields; the columns follow.
	/// </summary>
	internal sealed class CursorResultSet : IResultSet {
		private readonly ColumnInfo[] columns;
		private readonly IResponseReader reader;
		private readonly int statusCount;
		public CursorResultSet(ColumnInfo[] columns, IResponseReader reader, int statusCount, QueryParameterCollection parameters, ProviderSettings options) {
			this.columns = columns;
			this.reader = reader;
			this.statusCount = statusCount;
		}
		private bool closed;
		/// <summary>
		/// Moves to the next row; a reply whose ok status is 0 is raised with its errmsg.
		/// </summary>
		public bool Next() {
			if (closed || !reader.Next()) {
				closed = true;
				return false;
			}
			if (!DataTypeMapper.IsOk(reader, 0)) {
				closed = true;
				throw new DataException("Cursor", string.Concat(reader.GetValue(2)));
			}
			return true;
		}
		/// <summary>
		/// The value of a column in the row: as the document holds it (ObjectId as hex text, a date
		/// as milliseconds since 1970), a document or array as JSON text.
		/// </summary>
		public object GetValue(int index) {
			return reader.GetValue(statusCount + index);
		}
		/// <summary>The value converted to a data type code (see DataConvert.ToDataType).</summary>
		public object GetValue(int index, int dataType) {
			return DataConvert.ToDataType(GetValue(index), dataType);
		}
		public ColumnInfo[] GetMetadata() {
			return columns;
		}
		/// <summary>Stops reading: Next gives false from now on.</summary>
		public void Close() {
			closed = true;
		}
	}
}
