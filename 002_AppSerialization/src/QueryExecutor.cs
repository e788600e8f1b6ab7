using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Runs a select (its expressions, conditions and functions) over the rows of a source
	/// result, and is itself the result of the select.
	/// </summary>
	internal sealed class QueryExecutor : IResultSet {
		private readonly ConnectionAdapter connection;
		private readonly SqlQueryStatement query;
		private readonly IResultSet source;
		private MetadataWrapper sourceMetadata;
		private SourceOptions options;
		private bool flag;

		public QueryExecutor(ConnectionAdapter connection, SqlQueryStatement query, IResultSet source) {
			this.connection = connection;
			this.query = query;
			this.source = source;
		}

		/// <summary>
		/// Sets the source's column metadata.
		/// </summary>
		public void C(MetadataWrapper metadata) {
			sourceMetadata = metadata;
		}

		/// <summary>
		/// Sets the evaluation options.
		/// </summary>
		public void A(SourceOptions options) {
			this.options = options;
		}

		public void y(bool value) {
			flag = value;
		}

		/// <summary>
		/// Runs the select over the source.
		/// </summary>
		public void f() {
			throw new NotImplementedException("issue 11: running a select over a source result (DUAL)");
		}

		public bool Next() {
			throw new NotImplementedException("issue 11: rows of a select over a source result");
		}

		public object GetValue(int index) {
			throw new NotImplementedException("issue 11: values of a select over a source result");
		}

		public object GetValue(int index, int dataType) {
			throw new NotImplementedException("issue 11: values of a select over a source result");
		}

		public ColumnInfo[] GetMetadata() {
			throw new NotImplementedException("issue 11: columns of a select over a source result");
		}

		public void Close() {
			source.Close();
		}
	}
}
