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

		public static ResponseParser Parse(CommandRequest request, int requestId) {
			throw new NotImplementedException("issue 6: the wire session (reading a reply)");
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
		public static void ReadDocuments(CommandRequest request, BsonWriter writer, byte[] buffer) {
			throw new NotImplementedException("issue 6: the wire session (reading reply documents)");
		}

		public static void ThrowServerError(BsonWriter writer) {
			throw new NotImplementedException("issue 6: the wire session (query-failure replies)");
		}
	}
}
