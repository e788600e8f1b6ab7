/*
 * Checks the page providers that load metadata rows through a MetadataLoadEngine:
 * SinglePageProvider, IteratorPageProvider and NamedPageProvider, each given a LoadRequest and
 * either a loader object or a loader name. Most tests seed one order, so a primary-key load yields
 * exactly one row. The IteratorPageProvider tests follow its per-connection slots: MaxThreads caps
 * how many loads hold a slot at once, and a slot's key is written to the provider's options under
 * iterator@key. CollectConnectionKeys reports the keys of closed slots and then clears them, while
 * ResetConnectionState drops them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class PagingTests {
		/// <summary>A request for the primary-key rows of db.orders.</summary>
		private static LoadRequest KeyRequest(ConnectionAdapter connection) {
			Hashtable inputs = new Hashtable();
			inputs["connection"] = connection;
			inputs["schemaName"] = "db";
			inputs["tableName"] = "orders";
			return new LoadRequest(inputs);
		}

		/// <summary>
		/// Seeds db.orders with one document before opening, so a caller that calls this once gets
		/// one primary-key row; extra properties are appended after Database=db.
		/// </summary>
		private static ConnectionAdapter OpenOrders(ServerFixture fixture, string properties) {
			fixture.Server.Insert("db", "orders", new BsonDocument { { "_id", 1 }, { "total", 5 } });
			return fixture.Open("Database=db;" + properties);
		}

		[Fact]
		public void EachProviderLoadsTheRowsOfItsSource() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = OpenOrders(fixture, "_userconnection=load");
				MetadataLoadEngine engine = new MetadataLoadEngine(connection);
				// Two providers get a loader instance and one gets the loader by its type name as
				// a string; all three must give the same single key row.
				PageProviderBase[] providers = {
					new SinglePageProvider(engine, KeyRequest(connection), new PrimaryKeyMetadataLoader(), null),
					new IteratorPageProvider(engine, KeyRequest(connection), new PrimaryKeyMetadataLoader(), null, null, null),
					new SinglePageProvider(engine, KeyRequest(connection), "PrimaryKeyMetadataLoader", null),
				};
				foreach (PageProviderBase provider in providers) {
					provider.Load();
					MetadataRow row = Assert.Single(provider.GetResults());
					Assert.Equal("ORDERS_PRIMARYKEY", row.GetString("IndexName"));
					Assert.Equal("_id", row.GetString("ColumnName"));
				}
				// A sys_* table by name, in pull mode: the connection's properties with their values.
				NamedPageProvider named = new NamedPageProvider(engine, new LoadRequest(new Hashtable()), "sys_connection_props", null, null);
				named.Load();
				// Contains rather than Single, as the table lists the connection's properties with
				// their values.
				Assert.Contains(named.GetResults(), row => row.GetString("Name") == "Database" && row.GetString("Value") == "db");
			}
		}

		[Fact]
		public void AnUnknownNameGivesAnEmptyList() {
			// No server fixture is started here.
			MetadataLoadEngine engine = new MetadataLoadEngine(new ConnectionAdapter("Server=127.0.0.1;_userconnection=unknown"));
			PageProviderBase[] providers = {
				new SinglePageProvider(engine, new LoadRequest(new Hashtable()), "nope", null),
				new NamedPageProvider(engine, new LoadRequest(new Hashtable()), "nope", null, null),
				new IteratorPageProvider(engine, new LoadRequest(new Hashtable()), "nope", null, null, null),
			};
			foreach (PageProviderBase provider in providers) {
				provider.Load();
				Assert.Empty(provider.GetResults());
			}
		}

		[Fact]
		public void IteratorsBeyondMaxThreadsWaitAndClosedSlotsAreReportedAndReused() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = OpenOrders(fixture, "_userconnection=throttled;MaxThreads=2");
				MetadataLoadEngine engine = new MetadataLoadEngine(connection);
				SQLQuery query = new SQLQuery(null, 0, "q1", null);
				// Each provider gets its own option bag so the slot key it was given can be read
				// back afterwards.
				PropertyBag[] options = { new PropertyBag(), new PropertyBag(), new PropertyBag() };
				IteratorPageProvider[] providers = new IteratorPageProvider[3];
				for (int i = 0; i < 3; i++) {
					providers[i] = new IteratorPageProvider(engine, KeyRequest(connection), new PrimaryKeyMetadataLoader(), options[i], query, null);
				}
				providers[0].Load();
				providers[1].Load();
				// The third load runs on its own thread because, with MaxThreads=2 and both slots
				// held, it is expected to block.
				Thread third = new Thread(() => providers[2].Load());
				third.Start();
				// A 300 ms wait that must time out shows the third load is still waiting for a
				// slot.
				Assert.False(third.Join(300));
				// Reading provider 0's results gives its slot back, letting the waiting load
				// finish within the 5 s join.
				Assert.Single(providers[0].GetResults());
				Assert.True(third.Join(5000));
				// The third provider reuses slot 0, freed by provider 0, rather than taking a new
				// key 2.
				Assert.Equal(new[] { "0", "1", "0" }, new[] { options[0]["iterator@key"], options[1]["iterator@key"], options[2]["iterator@key"] });
				Assert.Single(providers[1].GetResults());
				Assert.Single(providers[2].GetResults());
				// Slot 0 was closed twice and slot 1 once, yet each key is reported once; a second
				// call finds nothing left.
				Assert.Equal(new[] { "0", "1" }, IteratorPageProvider.CollectConnectionKeys(connection));
				Assert.Empty(IteratorPageProvider.CollectConnectionKeys(connection));
			}
		}

		[Fact]
		public void AFailedLoadGivesBackItsSlotAndSemaphoreCount() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = OpenOrders(fixture, "_userconnection=failed;MaxThreads=1");
				Dictionary<string, object> options = (Dictionary<string, object>)typeof(ConnectionAdapter).GetField("options", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
				// A queue size that is not a number makes Load throw a FormatException partway
				// through.
				options[DbOptions.ParallelPageProviderQueueSize] = "many";
				MetadataLoadEngine engine = new MetadataLoadEngine(connection);
				Assert.Throws<FormatException>(() => new IteratorPageProvider(engine, KeyRequest(connection), new PrimaryKeyMetadataLoader(), null, null, null).Load());
				// Even the failed load gave its slot back, so key 0 is reported closed.
				Assert.Equal(new[] { "0" }, IteratorPageProvider.CollectConnectionKeys(connection));
				options.Remove(DbOptions.ParallelPageProviderQueueSize);
				// With MaxThreads=1 this load would block if the failed one had kept its semaphore
				// count.
				IteratorPageProvider provider = new IteratorPageProvider(engine, KeyRequest(connection), new PrimaryKeyMetadataLoader(), null, null, null);
				provider.Load();
				Assert.Single(provider.GetResults());
			}
		}

		[Fact]
		public void ResetConnectionStateForgetsTheConnectionsSlots() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = OpenOrders(fixture, "_userconnection=reset");
				IteratorPageProvider provider = new IteratorPageProvider(new MetadataLoadEngine(connection), KeyRequest(connection), new PrimaryKeyMetadataLoader(), null, null, null);
				provider.Load();
				provider.GetResults();
				// After one load and read, ResetConnectionState leaves nothing for
				// CollectConnectionKeys to report.
				IteratorPageProvider.ResetConnectionState(connection);
				Assert.Empty(IteratorPageProvider.CollectConnectionKeys(connection));
			}
		}

		[Fact]
		public void EachPlainConnectionIteratesUnderItsOwnName() {
			using (ServerFixture fixture = new ServerFixture()) {
				// Neither connection sets _userconnection.
				ConnectionAdapter first = OpenOrders(fixture, "");
				ConnectionAdapter second = fixture.Open("Database=db");
				IteratorPageProvider provider = new IteratorPageProvider(new MetadataLoadEngine(first), KeyRequest(first), new PrimaryKeyMetadataLoader(), null, null, null);
				provider.Load();
				Assert.Single(provider.GetResults());
				// The second connection is checked first: had both shared one name, this call
				// would drain key 0 and the check of the first connection would fail.
				Assert.Empty(IteratorPageProvider.CollectConnectionKeys(second));
				Assert.Equal(new[] { "0" }, IteratorPageProvider.CollectConnectionKeys(first));
			}
		}
	}
}
