using System;

namespace App.Serialization {
	/// <summary>
	/// Reads the rows of a query's replies: Next moves to the next row, GetValue gives a value of the row.
	/// </summary>
	internal interface IResponseReader {
		bool Next();
		object GetValue(int index);
	}

	/// <summary>
	/// Reads a cursor: the first batch, then (next given) every following batch through getMore
	/// until the cursor id (at cursorIdIndex among the status values) is 0.
	/// </summary>
	internal class ResponseReader : IResponseReader {
		private readonly DataContext context;
		private readonly QueryRequest request;
		private readonly IDocumentQuery first;
		private readonly IDocumentQuery next;
		private readonly int cursorIdIndex;
		private bool started;
		private long cursorId;
		private object[] status;
		private WrappedList<BsonElement> batch;
		private int position;
		private object[] row;
		private IDocumentQuery current;

		public ResponseReader(DataContext context, QueryRequest request, IDocumentQuery first, IDocumentQuery next, int cursorIdIndex) {
			this.context = context;
			this.request = request;
			this.first = first;
			this.next = next;
			this.cursorIdIndex = cursorIdIndex;
		}

		/// <summary>
		/// Moves to the next document, sending the query first and a getMore whenever a batch is
		/// used up and the cursor is open. A reply without a batch (an error) gives one row of its
		/// status values.
		/// </summary>
		public bool Next() {
			while (batch == null || position + 1 >= batch.GetItemCount()) {
				BsonElement reply;
				int requestId = context.NextRequestId();
				if (!started) {
					started = true;
					current = first;
					if (context.GetOptions().LogLevel >= 3) {
						context.LogRequest(requestId, request.database, request.collection, request.flag, 0, request.Limit);
					}
					reply = context.Exchange(requestId, WireProtocol.Encode(requestId, request.database, WireProtocol.CommandCollection, request.Query, request.Projection, 0, request.Limit, request.flag));
				} else if (cursorId != 0 && next != null) {
					current = next;
					if (context.GetOptions().LogLevel >= 3) {
						context.LogGetMore(requestId, request.database, request.collection, cursorId, request.batchSize);
					}
					reply = context.Exchange(requestId, WireProtocol.EncodeGetMore(requestId, request.database, request.collection, cursorId, request.flag, request.batchSize));
				} else {
					return false;
				}
				status = current.ReadStatus(reply);
				cursorId = DataConvert.ToLong(string.Concat(status[cursorIdIndex]), 0L);
				BsonElement batchNode = current.FindBatch(reply);
				if (batchNode == null) {
					cursorId = 0;
					batch = null;
					row = status;
					return true;
				}
				batch = batchNode.GetChildList() ?? new WrappedList<BsonElement>();
				position = -1;
			}
			position++;
			row = current.ReadRow(batch.GetItemAt(position), status);
			return true;
		}

		public object GetValue(int index) {
			return row[index];
		}
	}

	/// <summary>
	/// Reads the first batch of a query only.
	/// </summary>
	internal sealed class SingleBatchReader : ResponseReader {
		public SingleBatchReader(DataContext context, QueryRequest request, IDocumentQuery query, int cursorIdIndex) : base(context, request, query, null, cursorIdIndex) {
		}
	}
}
