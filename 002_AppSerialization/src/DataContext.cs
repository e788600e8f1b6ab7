using System;
using System.Threading;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Marks the connection a CommandRequest reads its reply from.
	/// </summary>
	internal interface IConnection {
	}

	/// <summary>
	/// Takes the messages a statement or a session logs.
	/// </summary>
	internal interface IMessageLog {
		void LogMessage(string message, int level);
	}

	/// <summary>
	/// The wire session with the document server: request ids, the request registry, sending, and
	/// logging through the connection's logger.
	/// </summary>
	internal sealed class DataContext : IConnection, IMessageLog {
		private readonly ProviderSettings options;
		private readonly ILogger logger;
		private readonly RequestRegistry registry = new RequestRegistry();
		private int lastRequestId;

		public DataContext(ProviderSettings options, ILogger logger) {
			this.options = options;
			this.logger = logger;
		}

		public ProviderSettings GetOptions() {
			return options;
		}

		public RequestRegistry GetRequestRegistry() {
			return registry;
		}

		public int NextRequestId() {
			return Interlocked.Increment(ref lastRequestId);
		}

		public void Send(byte[] buffer) {
			throw new NotImplementedException("issue 6: the wire session (sending a request)");
		}

		public void LogMessage(string message, int level) {
			if (logger != null) {
				logger.Log(level, "DataContext", message);
			}
		}

		public void LogRequest(int requestId, string database, string collection, bool flag, int skip, int limit) {
			LogMessage(string.Format("Request {0}: query {1}.{2} (flag {3}, skip {4}, limit {5})", requestId, database, collection, flag, skip, limit), 3);
		}

		public void LogResponse(int messageLength, int responseTo, int flags, int documentCount) {
			LogMessage(string.Format("Reply to {1}: {0} bytes, flags {2}, {3} documents", messageLength, responseTo, flags, documentCount), 3);
		}

		/// <summary>Logs a cursor reply.</summary>
		public void xc(int messageLength, int responseTo, long cursorId, int documentCount) {
			LogMessage(string.Format("Reply to {1}: {0} bytes, cursor {2}, {3} documents", messageLength, responseTo, cursorId, documentCount), 3);
		}

		/// <summary>Logs a getMore request.</summary>
		public void G(int requestId, string database, string collection, long cursorId, int count) {
			LogMessage(string.Format("Request {0}: getMore {1}.{2} (cursor {3}, {4})", requestId, database, collection, cursorId, count), 3);
		}
	}
}
