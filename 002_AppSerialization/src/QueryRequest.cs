using System;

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

		/// <summary>A request sent with the settings' query flag (ProviderSettings.SlaveOk).</summary>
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
		BsonElement FindBatch(BsonElement reply);
		object[] ReadStatus(BsonElement reply);
		object[] ReadRow(BsonElement document, object[] status);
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

		/// <summary>The batch array of a reply, or null when the reply has none.</summary>
		public BsonElement FindBatch(BsonElement reply) {
			return ValueAssigner.FindNodeFor(reply, batch);
		}

		/// <summary>A row holding the status values of a reply at their indexes.</summary>
		public object[] ReadStatus(BsonElement reply) {
			int size = 0;
			foreach (FieldSpec field in fields) {
				size = Math.Max(size, field.Index + 1);
			}
			foreach (FieldSpec field in statusFields) {
				size = Math.Max(size, field.Index + 1);
			}
			object[] row = new object[size];
			foreach (FieldSpec field in statusFields) {
				ValueAssigner.AssignValue(row, reply, field, options.FlattenObjects, options.FlattenArrays);
			}
			return row;
		}

		/// <summary>The row of a batch document: its field values, then the reply's status values.</summary>
		public object[] ReadRow(BsonElement document, object[] status) {
			object[] row = new object[status.Length];
			foreach (FieldSpec field in fields) {
				ValueAssigner.AssignValue(row, document, field, options.FlattenObjects, options.FlattenArrays);
			}
			foreach (FieldSpec field in statusFields) {
				row[field.Index] = status[field.Index];
			}
			return row;
		}
	}
}
