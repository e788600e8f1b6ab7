using System;

namespace App.Serialization {
	/// <summary>
	/// The failover of a session whose ReplicaSet property lists its members as
	/// "host:port,host:port": each member is a candidate, tried in the listed order.
	/// </summary>
	internal sealed class ReplicaSetFailover : ConnectionFailover {
		public ReplicaSetFailover(ConnectionPool pool, Connection current, string replicaSet) : base(pool) {
			candidates = new WrappedList<ConnectionCandidate>();
			foreach (string member in replicaSet.Split(',')) {
				string[] parts = member.Trim().Split(':');
				candidates.Add(new ConnectionCandidate(parts[0], int.Parse(parts[1])));
			}
			currentConnection = current;
			selector = ConnectionSelector.Default;
		}

		/// <summary>Opens a node connection to server given as "host:port"; the database is chosen by the session.</summary>
		protected internal override Connection OpenConnection(string server, string database) {
			string[] parts = server.Split(':');
			return new Connection(parts[0], int.Parse(parts[1]));
		}
	}
}
