namespace App.Serialization {
	/// <summary>
	/// A query on a collection (or a command on the command collection): the query document, the
	/// projection and the limit.
	/// </summary>
	internal sealed class QueryRequest {
		internal readonly string database;
		internal readonly string collection;
		internal readonly int batchSize;
		internal readonly bool flag;
		public BsonElement Query;
		public BsonElement Projection;
		public int Limit;

		public QueryRequest(string database, string collection, int batchSize) {
			this.database = database;
			this.collection = collection;
			this.batchSize = batchSize;
		}

		/// <summary>A request sent with the settings' query flag (ProviderSettings.cib).</summary>
		public QueryRequest(string database, string collection, bool flag) {
			this.database = database;
			this.collection = collection;
			this.flag = flag;
		}
	}

	/// <summary>
	/// What a reply reader takes from each document of a batch.
	/// </summary>
	internal interface IDocumentQuery {
	}

	/// <summary>
	/// The batch node of a reply, the fields read from each of its documents, and the status fields
	/// read from the reply itself.
	/// </summary>
	internal sealed class DocumentQuery : IDocumentQuery {
		private readonly ProviderSettings options;
		private readonly FieldSpec batch;
		private readonly FieldSpec[] fields;
		private readonly FieldSpec[] statusFields;

		public DocumentQuery(ProviderSettings options, FieldSpec batch, FieldSpec[] fields, FieldSpec[] statusFields) {
			this.options = options;
			this.batch = batch;
			this.fields = fields;
			this.statusFields = statusFields;
		}
	}
}
