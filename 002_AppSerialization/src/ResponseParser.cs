using System;

namespace App.Serialization {
	/// <summary>
	/// The header of a reply message.
	/// </summary>
	internal sealed class ReplyHeader {
		private readonly int messageLength;
		private readonly int responseTo;

		public ReplyHeader(int messageLength, int responseTo) {
			this.messageLength = messageLength;
			this.responseTo = responseTo;
		}

		public int GetMessageLength() {
			return messageLength;
		}

		public int GetResponseTo() {
			return responseTo;
		}
	}

	/// <summary>
	/// The reply to a request: its header, its flags and the number of documents it holds.
	/// </summary>
	internal sealed class ResponseParser {
		// Reply flag bit 1: the query failed, and the one document holds the error.
		private const int QueryFailureFlag = 2;
		private readonly ReplyHeader header;
		private readonly int flags;
		private readonly int documentCount;

		public ResponseParser(ReplyHeader header, int flags, int documentCount) {
			this.header = header;
			this.flags = flags;
			this.documentCount = documentCount;
		}

		/// <summary>
		/// Reads from the request's connection the header and the fixed fields of the reply to
		/// requestId (messageLength, requestID, responseTo, opCode, responseFlags, cursorID,
		/// startingFrom, numberReturned); a reply to another request is read past. The documents are
		/// left for ReplyReader.ReadDocuments.
		/// </summary>
		public static ResponseParser Parse(CommandRequest request, int requestId) {
			IConnection connection = request.GetConnection();
			byte[] fixedPart = new byte[36];
			while (true) {
				connection.ReadExactly(fixedPart, 0, fixedPart.Length);
				int messageLength = BitConverter.ToInt32(fixedPart, 0);
				int responseTo = BitConverter.ToInt32(fixedPart, 8);
				request.remaining = messageLength - fixedPart.Length;
				if (responseTo == requestId) {
					return new ResponseParser(new ReplyHeader(messageLength, responseTo), BitConverter.ToInt32(fixedPart, 16), BitConverter.ToInt32(fixedPart, 32));
				}
				ReplyReader.ReadDocuments(request, new BsonWriter(), new byte[4096]);
			}
		}

		public ReplyHeader GetHeader() {
			return header;
		}

		public int GetFlags() {
			return flags;
		}

		public int GetDocumentCount() {
			return documentCount;
		}

		public bool HasQueryFailure() {
			return (flags & QueryFailureFlag) != 0;
		}
	}

	/// <summary>
	/// Reads the documents of a reply into a document tree.
	/// </summary>
	internal static class ReplyReader {
		/// <summary>Reads the rest of the reply, a buffer at a time, into the writer.</summary>
		public static void ReadDocuments(CommandRequest request, BsonWriter writer, byte[] buffer) {
			IConnection connection = request.GetConnection();
			while (request.remaining > 0) {
				int count = Math.Min(buffer.Length, request.remaining);
				connection.ReadExactly(buffer, 0, count);
				writer.WriteBytes(buffer, 0, count);
				request.remaining -= count;
			}
		}

		/// <summary>Raises the error of a query-failure reply: the "$err" of its document.</summary>
		public static void ThrowServerError(BsonWriter writer) {
			BsonElement error = writer.GetChildren().GetItemAt(0).FindChildByName("$err");
			throw new DataException("QueryFailure", string.Concat(error.Value));
		}
	}
}
