using System;
using System.Globalization;
using System.Threading;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Marks the connection a CommandRequest reads its reply from.
	/// </summary>
	internal interface IConnection {
		/// <summary>Reads exactly count bytes of the replies.</summary>
		void ReadExactly(byte[] buffer, int offset, int count);
	}

	/// <summary>
	/// Takes the messages a statement or a session logs.
	/// </summary>
	internal interface IMessageLog {
		void LogMessage(string message, int level);
	}

	/// <summary>
	/// The wire session with the document server: a socket to the server, request ids, the request
	/// registry, sending each request and reading its reply as one step, and logging through the
	/// connection's logger.
	/// </summary>
	internal sealed class DataContext : IConnection, IMessageLog {
		private readonly ProviderSettings options;
		private readonly ILogger logger;
		private readonly RequestRegistry registry = new RequestRegistry();
		private int lastRequestId;
		private string host;
		private int port;
		private bool lost;
		private Connection connection;
		private ConnectionPool pool;
		private ConnectionFailover failover;
		private readonly byte[] buffer = new byte[4096];

		public DataContext(ProviderSettings options, ILogger logger) {
			this.options = options;
			this.logger = logger;
		}

		public ProviderSettings GetOptions() {
			return options;
		}

		public int NextRequestId() {
			return Interlocked.Increment(ref lastRequestId);
		}

		/// <summary>
		/// Opens the socket to the server. With ReplicaSet set, the connection is kept in a pool and
		/// the members are host:port followed by those of ReplicaSet.
		/// </summary>
		public void Open(string host, int port) {
			this.host = host;
			this.port = port;
			connection = new Connection(host, port);
			if (!DataConvert.IsNullOrEmpty(options.ReplicaSet)) {
				pool = new ConnectionPool();
				pool.GetActive().Add(connection);
				failover = new ReplicaSetFailover(pool, connection, host + ":" + port + "," + options.ReplicaSet);
				connection = ConnectionSelector.Default.Select(pool);
			}
			LogMessage(string.Format("Connected to {0}:{1}", host, port), 2);
		}

		/// <summary>
		/// Replaces the node connection lost by error with the next reachable member (a cluster
		/// error when none is left); without ReplicaSet the error is raised, and the next request
		/// opens a new socket to the server.
		/// </summary>
		private void Failover(TransportException error) {
			lost = failover == null;
			if (failover == null || !failover.TryFailover(error)) {
				throw error;
			}
			connection = ConnectionSelector.Default.Select(pool);
			LogMessage(string.Format("Failed over to {0}:{1}", connection.GetHost(), connection.GetPort()), 2);
		}

		public void Close() {
			if (connection != null) {
				connection.Close();
				connection = null;
			}
		}

		public void Send(byte[] buffer) {
			connection.Write(buffer, 0, buffer.Length);
		}

		public void ReadExactly(byte[] buffer, int offset, int count) {
			connection.ReadExactly(buffer, offset, count);
		}

		/// <summary>
		/// Sends a message built for requestId and reads its reply, one exchange at a time on the
		/// session; a query-failure reply is raised with the server's message. Gives the reply's
		/// first document (null when it has none). On a transport failure the session fails over
		/// and the message is sent once more.
		/// </summary>
		public BsonElement Exchange(int requestId, byte[] message) {
			lock (buffer) {
				try {
					if (lost) {
						connection = new Connection(host, port);
						lost = false;
					}
					return ExchangeOnce(requestId, message);
				}
				catch (TransportException error) {
					registry.Release(requestId);
					Failover(error);
					return ExchangeOnce(requestId, message);
				}
			}
		}

		private BsonElement ExchangeOnce(int requestId, byte[] message) {
			CommandRequest request = CommandRequest.Create(1, this);
			registry.Register(requestId, request);
			Send(message);
			ResponseParser response = ResponseParser.Parse(request, requestId);
			BsonWriter reply = new BsonWriter(null);
			ReplyReader.ReadDocuments(request, reply, buffer);
			registry.Release(response.GetHeader().GetResponseTo());
			if (options.LogLevel >= 3) {
				LogResponse(response.GetHeader().GetMessageLength(), response.GetHeader().GetResponseTo(), response.GetFlags(), response.GetDocumentCount());
			}
			if (response.HasQueryFailure()) {
				ReplyReader.ThrowServerError(reply);
			}
			WrappedList<BsonElement> documents = reply.GetChildren();
			return documents == null || documents.GetItemCount() == 0 ? null : documents.GetItemAt(0);
		}

		/// <summary>
		/// Runs a command on database.$cmd and gives its reply document; a reply with ok:0 is raised
		/// with the server's errmsg.
		/// </summary>
		public BsonElement RunCommand(string database, BsonElement command) {
			int requestId = NextRequestId();
			if (options.LogLevel >= 3) {
				LogRequest(requestId, database, WireProtocol.CommandCollection, options.SlaveOk, 0, -1);
			}
			BsonElement reply = Exchange(requestId, WireProtocol.Encode(requestId, database, WireProtocol.CommandCollection, command, null, 0, -1, options.SlaveOk));
			BsonElement ok = reply.FindChildByName("ok");
			if (ok == null || Convert.ToDouble(ok.Value, CultureInfo.InvariantCulture) == 0d) {
				BsonElement errmsg = reply.FindChildByName("errmsg");
				throw new DataException("Command", errmsg == null ? "The command failed." : string.Concat(errmsg.Value));
			}
			return reply;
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

		/// <summary>Logs a getMore request.</summary>
		public void LogGetMore(int requestId, string database, string collection, long cursorId, int count) {
			LogMessage(string.Format("Request {0}: getMore {1}.{2} (cursor {3}, {4})", requestId, database, collection, cursorId, count), 3);
		}
	}
}
