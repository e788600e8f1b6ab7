using System;
using System.Net;
using System.Net.Sockets;
using App.Serialization;
using Xunit;

namespace DataAccess.Tests {
	public class ClusterTests {
		private static TcpListener StartNode() {
			TcpListener node = new TcpListener(IPAddress.Loopback, 0);
			node.Start();
			return node;
		}

		private static int PortOf(TcpListener node) {
			return ((IPEndPoint)node.LocalEndpoint).Port;
		}

		[Fact]
		public void SessionFailsOverToTheNextMemberAndEndsWithTheClusterError() {
			using (ServerFixture first = new ServerFixture())
			using (ServerFixture second = new ServerFixture()) {
				first.Server.Insert("db", "items", new MongoDB.Bson.BsonDocument("_id", 1));
				second.Server.Insert("db", "items", new MongoDB.Bson.BsonDocument("_id", 1));
				DataContext context = first.Open("Database=db;ReplicaSet=127.0.0.1:" + second.Server.Port).GetContext();
				Assert.Equal("1", string.Concat(context.RunCommand("db", BsonElement.Parse("{\"count\": \"items\"}")).FindChildByName("n").Value));
				first.Server.Stop();
				context.RunCommand("db", BsonElement.Parse("{\"insert\": \"items\", \"documents\": [{\"a\": 2}]}"));
				Assert.Equal(2, second.Server.Documents("db", "items").Count);
				Assert.Single(first.Server.Documents("db", "items"));
				second.Server.Stop();
				Assert.Throws<ClusterChannelException>(() => context.RunCommand("db", BsonElement.Parse("{\"count\": \"items\"}")));
			}
		}

		[Fact]
		public void SelectionRotatesOverTheActiveNodes() {
			TcpListener node = StartNode();
			try {
				ConnectionPool pool = new ConnectionPool();
				Connection first = new Connection("127.0.0.1", PortOf(node));
				Connection second = new Connection("127.0.0.1", PortOf(node));
				Connection third = new Connection("127.0.0.1", PortOf(node));
				pool.GetActive().Add(first);
				pool.GetActive().Add(second);
				pool.GetActive().Add(third);
				pool.MarkIdle(second);
				Connection a = ConnectionSelector.Default.Select(pool);
				Connection b = ConnectionSelector.Default.Select(pool);
				Connection c = ConnectionSelector.Default.Select(pool);
				Assert.NotSame(a, b);
				Assert.Same(a, c);
				Assert.DoesNotContain(second, new[] { a, b });
			}
			finally {
				node.Stop();
			}
		}

		[Fact]
		public void FailoverGoesToTheNextReachableMember() {
			TcpListener first = StartNode();
			TcpListener second = StartNode();
			try {
				ConnectionPool pool = new ConnectionPool();
				Connection current = new Connection("127.0.0.1", PortOf(first));
				pool.GetActive().Add(current);
				ReplicaSetFailover failover = new ReplicaSetFailover(pool, current, "127.0.0.1:" + PortOf(first) + ",127.0.0.1:" + PortOf(second));
				// The first node goes down: its end of the connection closes and it stops listening.
				first.AcceptSocket().Close();
				first.Stop();
				TransportException lost = Assert.Throws<TransportException>(() => current.ReadExactly(new byte[16], 0, 16));
				Assert.True(failover.TryFailover(lost));
				Assert.Equal(PortOf(second), failover.currentConnection.GetPort());
				Assert.Same(failover.currentConnection, ConnectionSelector.Default.Select(pool));
			}
			finally {
				first.Stop();
				second.Stop();
			}
		}

		[Fact]
		public void FailoverWithNoMemberLeftRaisesTheClusterError() {
			TcpListener node = StartNode();
			int port = PortOf(node);
			ConnectionPool pool = new ConnectionPool();
			Connection current = new Connection("127.0.0.1", port);
			pool.GetActive().Add(current);
			ReplicaSetFailover failover = new ReplicaSetFailover(pool, current, "127.0.0.1:" + port);
			node.AcceptSocket().Close();
			node.Stop();
			TransportException lost = Assert.Throws<TransportException>(() => current.ReadExactly(new byte[16], 0, 16));
			ClusterChannelException error = Assert.Throws<ClusterChannelException>(() => failover.TryFailover(lost));
			Assert.IsType<TransportException>(error.InnerException);
		}
	}
}
