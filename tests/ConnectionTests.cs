/*
 * Exercises the connection adapter: connection-string parsing with defaults filled from the
 * property catalogue, the required-property check on Open, server error messages raised as
 * exceptions, and concurrent queries over one connection. Tests that need a server start an
 * in-process ServerFixture and open connections through it.
 */
using System.Linq;
using System.Threading.Tasks;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using BsonElement = App.Serialization.BsonElement;
using Xunit;

namespace DataAccess.Tests {
	public class ConnectionTests {
		[Fact]
		public void CatalogueGivesThePropertiesTheStringLacks() {
			ConnectionAdapter connection = new ConnectionAdapter("Server=127.0.0.1;Database=db;RowScanDepth=5");
			// Port is absent from the string, so the catalogue default comes back as text;
			// GetTypedProperty instead converts to the declared type (int 5, bool true).
			Assert.Equal("27017", connection.GetConnectionProperty("Port"));
			Assert.Equal(5, connection.GetTypedProperty("RowScanDepth"));
			Assert.Equal(true, connection.GetTypedProperty("FlattenObjects"));
			// A property with no catalogue default gives null.
			Assert.Null(connection.GetConnectionProperty("CreateTableOnInsert"));
			using (ServerFixture fixture = new ServerFixture()) {
				// This string has no RowScanDepth, so the opened context's options take the
				// default 100, unlike the 5 given explicitly above.
				ProviderSettings settings = fixture.Open("Database=db").GetContext().GetOptions();
				Assert.Equal(100, settings.RowScanDepth);
				Assert.True(settings.FlattenObjects);
				Assert.Equal("db", settings.DefaultDatabase);
			}
		}

		[Fact]
		public void RequiredPropertyLeftEmptyIsAnError() {
			// An empty Database value counts as missing; the check runs in Open, not in the
			// constructor, and the message names the property.
			DataException error = Assert.Throws<DataException>(() => new ConnectionAdapter("Server=127.0.0.1;Database=").Open());
			Assert.Contains("Database", error.Message);
		}

		[Fact]
		public void ServerErrorsAreRaisedWithTheServerMessage() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "items", new MongoDB.Bson.BsonDocument("a", 1));
				DataContext context = fixture.Open("Database=db").GetContext();
				DataException failed = Assert.Throws<DataException>(() => context.RunCommand("db", BsonElement.Parse("{\"nosuch\": 1}")));
				Assert.Contains("no such command", failed.Message);
				// The id is taken once and used both to encode the query message and to match its
				// reply in Exchange.
				int id = context.NextRequestId();
				DataException query = Assert.Throws<DataException>(() => context.Exchange(id, WireProtocol.Encode(id, "db", "items", BsonElement.Parse("{\"a\": {\"$bogus\": 1}}"), null, 0, 0, false)));
				Assert.Contains("unknown operator: $bogus", query.Message);
			}
		}

		[Fact]
		public void TwoThreadsReadingOneConnectionEachGetTheirOwnRows() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "a", Enumerable.Range(0, 30).Select(i => new BsonDocument("x", i)).ToArray());
				fixture.Server.Insert("db", "b", Enumerable.Range(0, 40).Select(i => new BsonDocument("x", i)).ToArray());
				ConnectionAdapter c = fixture.Open("Database=db");
				// Two long-running tasks share connection c, each running ten selects on its own
				// collection; the sums 10×30=300 and 10×40=400 only come out if no rows of one
				// collection reach the other task's results.
				Task<int>[] reads = new[] { "a", "b" }.Select(table => Task.Factory.StartNew(() => Enumerable.Range(0, 10).Sum(i => SelectTests.Rows(c.ExecuteQuery(SelectTests.Select(table, new SqlGeneralColumn("x")), null)).Count), TaskCreationOptions.LongRunning)).ToArray();
				// The ten-second limit keeps a stuck read from blocking the run; WaitAll returns
				// false then and the assertion fails.
				Assert.True(Task.WaitAll(reads, 10000));
				Assert.Equal(new[] { 300, 400 }, reads.Select(read => read.Result));
			}
		}
	}
}
