using System;

namespace App.Serialization {
	/// <summary>
	/// Builds the wire messages of the document-database protocol.
	/// </summary>
	internal static class WireProtocol {
		/// <summary>The collection that commands are sent to.</summary>
		public const string OpQuery = "$cmd";

		/// <summary>An OP_QUERY message.</summary>
		public static byte[] Encode(int requestId, string database, string collection, BsonElement query, BsonElement projection, int skip, int limit, bool flag) {
			throw new NotImplementedException("issue 6: the wire session (encoding OP_QUERY)");
		}

		/// <summary>A getMore request for a cursor.</summary>
		public static byte[] a(int requestId, string database, string collection, long cursorId, bool flag, int batchSize) {
			throw new NotImplementedException("issue 6: the wire session (encoding getMore)");
		}

		/// <summary>The listCollections command for a server of the given major version.</summary>
		public static BsonElement i(int serverMajor) {
			throw new NotImplementedException("issue 6: discovery (listCollections)");
		}
	}
}
