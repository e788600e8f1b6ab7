using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The columns of a SELECT run as a server cursor (FindCursorCommand): those named, or all the
	/// collection's for *.
	/// </summary>
	internal sealed class CursorMetadataProvider : DataTypeMapper {
		private readonly IDataConnection connection;
		public CursorMetadataProvider(IDataConnection connection, DataContext context, string catalog) : base(context, catalog) {
			this.connection = connection;
		}
		protected internal override ColumnInfo[] GetColumns(string database, string collection) {
			throw new NotImplementedException("issue 8: columns of a cursor SELECT");
		}
		protected internal override ColumnInfo[] GetColumnsForStatement(string database, object statement) {
			throw new NotImplementedException("issue 8: columns of a cursor SELECT");
		}
	}

	/// <summary>
	/// The same for FindCursorSimpleCommand, which reads the first batch only.
	/// </summary>
	internal sealed class SimpleCursorMetadataProvider : DataTypeMapper {
		private readonly IDataConnection connection;
		public SimpleCursorMetadataProvider(IDataConnection connection, DataContext context, string catalog) : base(context, catalog) {
			this.connection = connection;
		}
		protected internal override ColumnInfo[] GetColumns(string database, string collection) {
			throw new NotImplementedException("issue 8: columns of a cursor SELECT");
		}
		protected internal override ColumnInfo[] GetColumnsForStatement(string database, object statement) {
			throw new NotImplementedException("issue 8: columns of a cursor SELECT");
		}
	}
}
