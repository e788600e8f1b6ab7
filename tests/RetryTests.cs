/*
 * Checks InterceptedDataAccess with a RetryInvoker. A RetryableException is retried after the
 * delay it carries, while any other exception reaches the caller as the same object after one
 * call. Against a live fixture, a stopped server is reached once it restarts, and a command error
 * is raised without waiting.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using App.Serialization;
using EvdeFen.Sql;
using Xunit;

namespace DataAccess.Tests {
	public class RetryTests {
		/// <summary>A source whose first catalog call fails with the given error.</summary>
		private sealed class FailingOnce : ProxyIDataAccess {
			/// <summary>
			/// Counts every GetCatalogs call, including the failing first one, for the tests to
			/// read.
			/// </summary>
			public int calls;
			private readonly Exception error;
			public FailingOnce(Exception error) : base(null, null) {
				this.error = error;
			}
			public override CatalogInfo[] GetCatalogs() {
				// Only the first call throws; from the second on, a single catalog db is returned.
				if (++calls == 1) {
					throw error;
				}
				return new[] { new CatalogInfo("db", null) };
			}
		}

		private static InterceptedDataAccess Retrying(IDataAccess source) {
			ConnectionAdapter connection = new ConnectionAdapter("Server=127.0.0.1;Database=db");
			return new InterceptedDataAccess(source, new InterceptedDataAccess.RetryInvoker(new RetryPolicy(), connection, 10, 3));
		}

		[Fact]
		public void RetryableErrorIsTriedAgainAfterItsDelay() {
			// The 200 is the delay the error asks for; the elapsed time must reach it before the
			// second call.
			FailingOnce source = new FailingOnce(new RetryableException("busy", 200));
			Stopwatch watch = Stopwatch.StartNew();
			CatalogInfo[] catalogs = Retrying(source).GetCatalogs();
			Assert.True(watch.ElapsedMilliseconds >= 200);
			Assert.Equal(2, source.calls);
			Assert.Equal("db", catalogs[0].GetCatalogName());
		}

		[Fact]
		public void OtherErrorReachesTheCallerUnchanged() {
			DataException error = new DataException("Core", "no such database");
			FailingOnce source = new FailingOnce(error);
			// Assert.Same checks that the very instance thrown is passed through, not a wrapped
			// copy.
			Assert.Same(error, Assert.Throws<DataException>(() => Retrying(source).GetCatalogs()));
			Assert.Equal(1, source.calls);
		}

		[Fact]
		public void AServerBackAfterAStopIsReachedByTheRetryAndACommandErrorIsNotRetried() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "items", new MongoDB.Bson.BsonDocument("a", 1));
				ConnectionAdapter connection = fixture.Open("Database=db");
				fixture.Server.Stop();
				// The server comes back 1.5 s after the stop, on a long-running task so it has its
				// own thread while the test blocks in GetTables.
				Task restart = Task.Factory.StartNew(() => { System.Threading.Thread.Sleep(1500); fixture.Server.Start(); }, TaskCreationOptions.LongRunning);
				Assert.Single(connection.GetDataAccess().GetTables(null, "db", null, null));
				restart.Wait();
				SqlDropStatement drop = new SqlDropStatement(null);
				drop.SetTable(new SqlTable("missing"));
				Stopwatch watch = Stopwatch.StartNew();
				// Dropping a collection that does not exist is a server command error; finishing
				// under 900 ms shows it was not waited out and retried.
				Assert.Contains("ns not found", Assert.ThrowsAny<Exception>(() => connection.ExecuteQuery(drop, null)).Message);
				Assert.True(watch.ElapsedMilliseconds < 900);
			}
		}
	}
}
