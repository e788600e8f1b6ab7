using System;

namespace App.Serialization {
	/// <summary>
	/// Reads the rows of a query's replies: Wz moves to the next row, qm gives a value of the row.
	/// </summary>
	internal interface IResponseReader {
		bool Wz();
		object qm(int index);
	}

	/// <summary>
	/// Reads a cursor: the first batch, then every following batch through getMore until the
	/// cursor id (at cursorIdIndex among the status values) is 0.
	/// </summary>
	internal sealed class ResponseReader : IResponseReader {
		private readonly DataContext context;
		private readonly QueryRequest request;
		private readonly IDocumentQuery first;
		private readonly IDocumentQuery next;
		private readonly int cursorIdIndex;

		public ResponseReader(DataContext context, QueryRequest request, IDocumentQuery first, IDocumentQuery next, int cursorIdIndex) {
			this.context = context;
			this.request = request;
			this.first = first;
			this.next = next;
			this.cursorIdIndex = cursorIdIndex;
		}

		public bool Wz() {
			throw new NotImplementedException("issue 6: the wire session (reading cursor batches)");
		}

		public object qm(int index) {
			throw new NotImplementedException("issue 6: the wire session (reading cursor batches)");
		}
	}

	/// <summary>
	/// Reads the first batch of a query only.
	/// </summary>
	internal sealed class SingleBatchReader : IResponseReader {
		private readonly DataContext context;
		private readonly QueryRequest request;
		private readonly IDocumentQuery query;
		private readonly int cursorIdIndex;

		public SingleBatchReader(DataContext context, QueryRequest request, IDocumentQuery query, int cursorIdIndex) {
			this.context = context;
			this.request = request;
			this.query = query;
			this.cursorIdIndex = cursorIdIndex;
		}

		public bool Wz() {
			throw new NotImplementedException("issue 8: SELECT through server cursors (single-batch reading)");
		}

		public object qm(int index) {
			throw new NotImplementedException("issue 8: SELECT through server cursors (single-batch reading)");
		}
	}
}
