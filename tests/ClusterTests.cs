using System;
using System.Net;
using System.Net.Sockets;
using App.Serialization;
using Xunit;

namespace DataAccess.Tests {
	public class ClusterTests {
		/// <summary>
		/// Port 0 makes the system pick a free loopback port, which PortOf reads back.
		/// </summary>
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
				// After the first server stops, the insert must reach only the second one: the
				// second ends with two documents and the first keeps its single one.
				first.Server.Stop();
				context.RunCommand("db", BsonElement.Parse("{\"insert\": \"items\", \"documents\": [{\"a\": 2}]}"));
				Assert.Equal(2, second.Server.Documents("db", "items").Count);
				Assert.Single(first.Server.Documents("db", "items"));
				second.Server.Stop();
				// With both members stopped, the cluster error is expected to carry the transport
				// failure as its inner exception.
				ClusterChannelException error = Assert.Throws<ClusterChannelException>(() => context.RunCommand("db", BsonElement.Parse("{\"count\": \"items\"}")));
				Assert.IsType<TransportException>(error.InnerException);
			}
		}

		[Fact]
		public void EvalIsAnsweredByTheNextMemberAfterTheFirstStops() {
			using (ServerFixture first = new ServerFixture())
			using (ServerFixture second = new ServerFixture()) {
				ConnectionAdapter connection = first.Open("Database=db;ReplicaSet=127.0.0.1:" + second.Server.Port);
				first.Server.Stop();
				// The eval call adds 3 and 4, and the second member is expected to answer with
				// "7".
				Assert.Equal("7", SelectTests.Rows(connection.ExecuteQuery(ProcedureTests.Call("CALL eval('function (a, b) { return a + b; }', 3, 4)"), null))[0][0]);
			}
		}

		[Fact]
		public void AWrappedRefusedConnectionIsFailedOver() {
			using (ServerFixture first = new ServerFixture())
			using (ServerFixture second = new ServerFixture()) {
				ConnectionPool pool = new ConnectionPool();
				Connection current = new Connection("127.0.0.1", first.Server.Port);
				pool.GetActive().Add(current);
				ReplicaSetFailover failover = new ReplicaSetFailover(pool, current, "127.0.0.1:" + second.Server.Port);
				// The refused-connection TransportException sits one level down as InnerException.
				// TryFailover must still return true and leave the pool with a single connection
				// to the second server's port.
				Exception error = new Exception("Request failed", new TransportException("No connection could be made because the target machine actively refused it."));
				Assert.True(failover.TryFailover(error));
				Assert.Equal(second.Server.Port, Assert.Single(pool.GetActive()).GetPort());
			}
		}

		[Fact]
		public void SelectionRotatesOverTheActiveNodes() {
			// The listener only lets connections open; all three connections share its port.
			TcpListener node = StartNode();
			try {
				ConnectionPool pool = new ConnectionPool();
				Connection first = new Connection("127.0.0.1", PortOf(node));
				Connection second = new Connection("127.0.0.1", PortOf(node));
				Connection third = new Connection("127.0.0.1", PortOf(node));
				pool.GetActive().Add(first);
				pool.GetActive().Add(second);
				pool.GetActive().Add(third);
				// With second marked idle, selection should alternate between first and third: a
				// and b differ, and c comes back to a.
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
	}
}
