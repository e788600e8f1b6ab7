using System.Collections.Generic;

namespace App.Serialization {
	/// <summary>
	/// A request sent on a connection, whose reply is read back from that connection.
	/// </summary>
	internal sealed class CommandRequest {
		private readonly IConnection connection;
		/// <summary>The bytes of the reply's documents not read yet.</summary>
		internal int remaining;

		private CommandRequest(IConnection connection) {
			this.connection = connection;
		}

		public static CommandRequest Create(int kind, IConnection connection) {
			return new CommandRequest(connection);
		}

		public IConnection GetConnection() {
			return connection;
		}
	}

	/// <summary>
	/// The requests of a session waiting for their replies, by request id.
	/// </summary>
	internal sealed class RequestRegistry {
		private readonly Dictionary<int, CommandRequest> pending = new Dictionary<int, CommandRequest>();

		public void Register(int requestId, CommandRequest request) {
			lock (pending) {
				pending[requestId] = request;
			}
		}

		public void Release(int requestId) {
			lock (pending) {
				pending.Remove(requestId);
			}
		}
	}
}
