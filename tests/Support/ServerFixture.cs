using System;
using App.Serialization;
using DocServer;

namespace DataAccess.Tests {
	/// <summary>
	/// The stand-in document server started in-process on a free loopback port, and connections
	/// opened on it.
	/// </summary>
	public sealed class ServerFixture : IDisposable {
		public DocumentServer Server { get; private set; }

		public ServerFixture() {
			Server = new DocumentServer("127.0.0.1", 0);
			Server.Start();
		}

		/// <summary>A connection on the server, opened: Server and Port are given, then the properties ("Database=db;...").</summary>
		internal ConnectionAdapter Open(string properties) {
			ConnectionAdapter connection = new ConnectionAdapter("Server=127.0.0.1;Port=" + Server.Port + ";" + properties);
			connection.Open();
			return connection;
		}

		public void Dispose() {
			Server.Stop();
		}
	}
}
