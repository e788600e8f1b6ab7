using System;

namespace App.Serialization {
	/// <summary>
	/// One node connection of a replica set, kept by ConnectionPool.
	/// </summary>
	internal class Connection {
	}

	/// <summary>
	/// A replica-set member that ConnectionFailover may connect to in place of the current one.
	/// </summary>
	internal class ConnectionCandidate {
		public virtual Connection Connect(Connection current) {
			throw new NotImplementedException("issue 7: connecting to a replica-set member");
		}
	}

	/// <summary>
	/// A failure of the socket transport under a node connection.
	/// </summary>
	internal class TransportException : Exception {
		public TransportException(string message) : base(message) {
		}
	}
}
