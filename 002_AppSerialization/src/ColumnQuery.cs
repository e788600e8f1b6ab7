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
	/// Reads documents of a collection for column discovery: the columns asked for are null for
	/// all.
	/// </summary>
	internal class ColumnQuery : ColumnQueryBase {
		internal static readonly FieldSpec FirstBatch = FieldSpec.Create("cursor.firstBatch", "cursor.firstBatch");
		internal static readonly FieldSpec CursorId = FieldSpec.Create("cursor.id", "cursor.id");
		internal static readonly FieldSpec NextBatch = FieldSpec.Create("cursor.nextBatch", "cursor.nextBatch");
		protected internal readonly DataContext context;
		protected internal readonly string database;
		protected internal readonly string collection;
		protected internal readonly SqlCollection<SqlColumn> columns;
		protected internal readonly ProviderSettings settings;
		private ListCursor cursor;

		public ColumnQuery(DataContext context, string database, string collection) : this(context, database, collection, null) {
		}

		public ColumnQuery(DataContext context, string database, string collection, SqlCollection<SqlColumn> columns) {
			this.context = context;
			this.database = database;
			this.collection = collection;
			this.columns = columns;
			settings = context.GetOptions();
		}

		/// <summary>
		/// The sample: one batch of the find command on the collection, at most RowScanDepth documents
		/// (0 takes them all).
		/// </summary>
		protected internal virtual WrappedList<BsonElement> ReadRows() {
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetColumns(columns);
			select.SetTable(new SqlTable(collection));
			IQueryBuilder filter = new WireQueryBuilder(null, settings);
			filter.Build(select);
			BsonElement command = filter.GetQuery();
			if (settings.RowScanDepth > 0) {
				command.AddChild(WireProtocol.Element("limit", 16, settings.RowScanDepth));
			}
			command.AddChild(WireProtocol.Element("singleBatch", 8, true));
			BsonElement batch = ValueAssigner.FindNodeFor(context.RunCommand(database, command), FirstBatch);
			WrappedList<BsonElement> rows = new WrappedList<BsonElement>();
			if (batch != null && batch.GetChildCount() > 0) {
				ClearItemNames(batch);
				rows.AddRange(batch.GetChildList());
			}
			return rows;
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
		internal static void ClearItemNames(BsonElement batch) {
			for (int i = 0; i < batch.GetChildCount(); i++) {
				batch.GetChildAt(i).Name = null;
			}
		}
	}
}
