using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The rows a metadata provider samples for columns, one document at a time.
	/// </summary>
	internal interface ColumnQueryBase {
		bool MoveNext();
		BsonElement GetCurrent();
	}

	/// <summary>
	/// Reads documents of a collection for column discovery. The short names are the ones
	/// ColumnBatchReader uses: b the session, c its request registry, o the database, V the
	/// collection, m the columns asked for (null: all), L the settings.
	/// </summary>
	internal class ColumnQuery : ColumnQueryBase {
		internal static readonly FieldSpec g = FieldSpec.Create("cursor.firstBatch", "cursor.firstBatch");
		internal static readonly FieldSpec S = FieldSpec.Create("cursor.id", "cursor.id");
		internal static readonly FieldSpec F = FieldSpec.Create("cursor.nextBatch", "cursor.nextBatch");
		protected internal readonly DataContext b;
		protected internal readonly RequestRegistry c;
		protected internal readonly string o;
		protected internal readonly string V;
		protected internal readonly SqlCollection<SqlColumn> m;
		protected internal readonly ProviderSettings L;
		private readonly byte[] buffer = new byte[4096];
		private ListCursor cursor;

		public ColumnQuery(DataContext context, string database, string collection) : this(context, database, collection, null) {
		}

		public ColumnQuery(DataContext context, string database, string collection, SqlCollection<SqlColumn> columns) {
			b = context;
			c = context.GetRequestRegistry();
			o = database;
			V = collection;
			m = columns;
			L = context.GetOptions();
		}

		protected internal virtual WrappedList<BsonElement> ReadRows() {
			throw new NotImplementedException("issue 6: discovery (sampling documents)");
		}

		public bool MoveNext() {
			if (null == cursor) {
				cursor = new ListCursor(ReadRows());
			}
			return cursor.MoveNext();
		}

		public BsonElement GetCurrent() {
			return cursor.GetCurrent();
		}

		/// <summary>Prepares the documents of a batch array to be read as rows.</summary>
		internal static void J(BsonElement batch) {
			throw new NotImplementedException("issue 6: discovery (rows of a batch)");
		}

		/// <summary>Reads the documents of the reply to request into reply.</summary>
		protected internal void J(CommandRequest request, BsonWriter reply) {
			ReplyReader.ReadDocuments(request, reply, buffer);
		}
	}
}
