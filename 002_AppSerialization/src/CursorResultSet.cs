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
		private readonly QueryParameterCollection parameters;
		private readonly ProviderSettings options;
		public CursorResultSet(ColumnInfo[] columns, IResponseReader reader, int statusCount, QueryParameterCollection parameters, ProviderSettings options) {
			this.columns = columns;
			this.reader = reader;
			this.statusCount = statusCount;
			this.parameters = parameters;
			this.options = options;
		}
		public bool Next() {
			throw new NotImplementedException("issue 8: next row of a server cursor");
		}
		public object GetValue(int index) {
			throw new NotImplementedException("issue 8: value of a server cursor row");
		}
		public object GetValue(int index, int dataType) {
			throw new NotImplementedException("issue 8: value of a server cursor row");
		}
		public ColumnInfo[] GetMetadata() {
			return columns;
		}
		public void Close() {
			throw new NotImplementedException("issue 8: close a server cursor");
		}
	}
}
