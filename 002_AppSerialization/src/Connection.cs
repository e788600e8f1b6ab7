using System;
using System.IO;
using System.Net.Sockets;

namespace App.Serialization {
	/// <summary>
	/// One node connection of a replica set, kept by ConnectionPool: a TCP connection to host:port
	/// that carries the wire session's bytes. A socket failure, or the peer closing the connection,
	/// is raised as a TransportException.
	/// </summary>
	internal class Connection {
		private readonly string host;
		private readonly int port;
		private readonly TcpClient client;
		private readonly NetworkStream stream;

		public Connection(string host, int port) {
			this.host = host;
			this.port = port;
			client = new TcpClient();
			try {
				client.Connect(host, port);
			}
			catch (SocketException error) {
				client.Dispose();
				throw new TransportException(error.Message);
			}
			client.NoDelay = true;
			stream = client.GetStream();
		}

		public string GetHost() {
			return host;
		}

		public int GetPort() {
			return port;
		}

		public void Write(byte[] buffer, int offset, int count) {
			try {
				stream.Write(buffer, offset, count);
			}
			catch (IOException) {
				throw NotConnected();
			}
			catch (ObjectDisposedException) {
				throw NotConnected();
			}
		}

		/// <summary>Reads exactly count bytes.</summary>
		public void ReadExactly(byte[] buffer, int offset, int count) {
			try {
				while (count > 0) {
					int read = stream.Read(buffer, offset, count);
					if (read == 0) {
						throw NotConnected();
					}
					offset += read;
					count -= read;
				}
			}
			catch (IOException) {
				throw NotConnected();
			}
			catch (ObjectDisposedException) {
				throw NotConnected();
			}
		}

		public void Close() {
			client.Close();
		}

		private TransportException NotConnected() {
			Close();
			return new TransportException("Action impossible while not connected.");
		}
	}

	/// <summary>
	/// A replica-set member that ConnectionFailover may connect to in place of the current one.
	/// </summary>
	internal class ConnectionCandidate {
		private readonly string host;
		private readonly int port;

		public ConnectionCandidate(string host, int port) {
			this.host = host;
			this.port = port;
		}

		public virtual Connection Connect(Connection current) {
			return new Connection(host, port);
		}
	}

	/// <summary>
	/// A failure of the socket transport under a node connection: a retryable error, tried again
	/// after the caller's delay.
	/// </summary>
	internal class TransportException : RetryableException {
		public TransportException(string message) : base(message, 0) {
		}
	}
}
