/*
 * Tests the two metadata caches. MetadataStorage keeps schemas, tables, columns, indexes,
 * procedures and their parameters in the database named by CacheConnection and answers null on a
 * miss. MetadataProvider keeps entries in memory, shared by connections with identical settings,
 * and throws MetadataCacheException once CacheTolerance has passed. One test checks that a
 * connection with CacheMetadata=true lists tables from its cache instead of asking the server
 * again.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class MetadataCacheTests {
		/// <summary>A source that only creates statements.</summary>
		private sealed class Source : ProxyIDataAccess {
			/// <summary>
			/// Both base arguments are null; CreateStatement is the one override and returns a
			/// MetadataStatement with no connection.
			/// </summary>
			public Source() : base(null, null) {
			}
			public override IDataStatement CreateStatement(SQLQuery query) {
				return new MetadataStatement(null, query);
			}
		}

		private static ConnectionAdapter CacheConnection() {
			// A new file for each call under the temp folder keeps runs from reading each other's
			// saved metadata.
			string file = Path.Combine(Path.GetTempPath(), "metacache-" + Guid.NewGuid().ToString("N") + ".db");
			return new ConnectionAdapter("Server=127.0.0.1;Database=db;CacheLocation=;CacheConnection=Data Source=" + file);
		}

		/// <summary>
		/// Rows are compared through each mapper's ToRow, so the check covers every mapped field
		/// and the order of the arrays.
		/// </summary>
		private static void AssertSameRows<T>(MetaMapper<T> mapper, T[] expected, T[] actual) {
			Assert.NotNull(actual);
			Assert.Equal(expected.Length, actual.Length);
			for (int i = 0; i < expected.Length; i++) {
				Assert.Equal(mapper.ToRow(expected[i]), mapper.ToRow(actual[i]));
			}
		}

		[Fact]
		public void PersistentCacheReadsBackWhatWasSaved() {
			MetadataStorage cache = new MetadataStorage(CacheConnection(), new Source());
			// The round trip must bring the extra-info value "a<b" back unchanged.
			TableInfo[] tables = { new TableInfo("db", "main", "orders", "TABLE", "p", "all orders", false, new[] { "Kind", "a<b" }) };
			ColumnInfo[] columns = {
				new ColumnInfo(1, "db", "main", "orders", "_id", 16, 24, 0, 0, false, false, false, false, true, true, false, "id", null, new Hashtable { { "Path", "_id" } }),
				new ColumnInfo(2, "db", "main", "orders", "total", 8, 8, 15, 2, false, false, false, true, false, false, false, null, null, (Hashtable)null)
			};
			IndexInfo[] indexes = { new IndexInfo("db", "main", "orders", "orders_PRIMARYKEY", "_id", true, true, 3, "A", 1, new Hashtable { { "Clustered", "yes" } }) };
			SchemaInfo[] schemas = { new SchemaInfo("db", "main", new Hashtable { { "Owner", "admin" } }) };
			SpInfo[] procedures = { new SpInfo("db", "main", "GetDocument", "PROCEDURE", "reads one document", null) };
			SpParameterInfo[] parameters = { new SpParameterInfo(1, "GetDocument.Id", "db", "main", "GetDocument", "Id", 1, 16, 255, 0, 0, false, true, "VARCHAR", "the id", null) };
			// Before anything is saved, each lookup answers null rather than an empty array.
			Assert.Null(cache.GetTables("db", "main", null, new[] { "TABLE" }));
			Assert.Null(cache.GetSchemas("db"));
			cache.SaveSchemas("db", schemas);
			cache.SaveTables("db", "main", null, new[] { "TABLE" }, tables);
			cache.SaveColumns("db", "main", "orders", columns);
			cache.SaveIndexes("db", "main", "orders", indexes);
			cache.SaveProcedures("db", "main", null, procedures);
			cache.SaveProcedureParameters("db", "main", "GetDocument", parameters);
			// Each kind of metadata comes back row for row as it was saved.
			AssertSameRows(new SchemaMapper(), schemas, cache.GetSchemas("db"));
			AssertSameRows(new TableMapper(), tables, cache.GetTables("db", "main", null, new[] { "TABLE" }));
			AssertSameRows(new ColumnMapper(), columns, cache.GetColumns("db", "main", "orders"));
			AssertSameRows(new IndexMapper(), indexes, cache.GetIndexes("db", "main", "orders"));
			AssertSameRows(new ProcedureMapper(), procedures, cache.GetProcedures("db", "main", null));
			AssertSameRows(new ProcedureParameterMapper(), parameters, cache.GetProcedureParameters("db", "main", "GetDocument"));
			// A table whose columns were never saved is still a miss.
			Assert.Null(cache.GetColumns("db", "main", "customers"));
		}

		[Fact]
		public void PersistentCacheAnswersOnlyTheTableTypesThatWereSaved() {
			MetadataStorage cache = new MetadataStorage(CacheConnection(), new Source());
			TableInfo orders = new TableInfo("db", "main", "orders", "TABLE", null, null, false, null);
			TableInfo bigOrders = new TableInfo("db", "main", "bigOrders", "VIEW", null, null, false, null);
			cache.SaveTables("db", "main", null, new[] { "TABLE" }, new[] { orders });
			// Views, and so all types, were never saved.
			Assert.Null(cache.GetTables("db", "main", null, new[] { "TABLE", "VIEW" }));
			Assert.Null(cache.GetTables("db", "main", null, null));
			// Saved for both types after that miss, the table is not stored twice.
			cache.SaveTables("db", "main", null, new[] { "TABLE", "VIEW" }, new[] { orders, bigOrders });
			// VIEW alone returns just bigOrders, and the combined request has orders once although
			// it was saved in both calls.
			AssertSameRows(new TableMapper(), new[] { bigOrders }, cache.GetTables("db", "main", null, new[] { "VIEW" }));
			AssertSameRows(new TableMapper(), new[] { orders, bigOrders }, cache.GetTables("db", "main", null, new[] { "TABLE", "VIEW" }));
		}

		[Fact]
		public void ConnectionWithCacheMetadataAsksTheServerOnce() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "orders", new BsonDocument("total", 5));
				string file = Path.Combine(Path.GetTempPath(), "metacache-" + Guid.NewGuid().ToString("N") + ".db");
				// A new cache file, so nothing saved elsewhere can answer the first listing.
				IDataAccess access = fixture.Open("Database=db;CacheMetadata=true;CacheConnection=Data Source=" + file).GetDataAccess();
				Assert.Equal("orders", Assert.Single(access.GetTables(null, "db", null, null)).GetTableName());
				// Added on the server after the first listing; the second listing still shows only
				// orders, so it came from the cache.
				fixture.Server.Insert("db", "customers", new BsonDocument("name", "a"));
				Assert.Equal("orders", Assert.Single(access.GetTables(null, "db", null, null)).GetTableName());
			}
		}

		[Fact]
		public void InMemoryCacheHitsThenExpires() {
			// The random Tag makes the settings unique, so the shared in-memory entries of other
			// tests never meet these; CacheTolerance=1 is short enough for the 1.1-second sleep
			// below to expire them.
			string settings = "Server=127.0.0.1;Database=db;CacheTolerance=1;InitiateOAuth=OFF;Tag=" + Guid.NewGuid();
			MetadataProvider cache = new MetadataProvider(new ConnectionAdapter(settings), 0);
			ColumnInfo[] columns = { new ColumnInfo("total", 8, 8) };
			SpInfo[] procedures = { new SpInfo("db", "main", "GetDocument", "PROCEDURE", null, null) };
			cache.SaveColumns("db", "main", "orders", columns);
			cache.SaveProcedures("db", "main", null, procedures);
			// The very array that was saved comes back.
			Assert.Same(columns, cache.GetColumns("db", "main", "orders"));
			// "GET%" matches GetDocument, so the pattern ignores case and % matches the rest of
			// the name.
			Assert.Equal(procedures, cache.GetProcedures("db", "main", "GET%"));
			// Another connection with the same settings shares the entries.
			Assert.Same(columns, new MetadataProvider(new ConnectionAdapter(settings), 0).GetColumns("db", "main", "orders"));
			// A name never saved gives null, unlike an expired entry, which throws.
			Assert.Null(cache.GetColumns("db", "main", "customers"));
			Thread.Sleep(1100);
			// Once the tolerance has passed, an entry that exists throws instead of answering
			// null, so expired data is kept apart from missing data.
			Assert.Throws<MetadataCacheException>(() => cache.GetColumns("db", "main", "orders"));
			Assert.Throws<MetadataCacheException>(() => cache.GetProcedures("db", "main", null));
			// Refreshed for the whole schema, the list is replaced; saved for one name, it is added to.
			SpInfo[] refreshed = { new SpInfo("db", "main", "eval", "PROCEDURE", null, null) };
			cache.SaveProcedures("db", "main", null, refreshed);
			Assert.Equal(refreshed, cache.GetProcedures("db", "main", null));
			cache.SaveProcedures("db", "main", "GetDocument", procedures);
			// eval from the refresh plus the added GetDocument give 2 entries.
			Assert.Equal(2, cache.GetProcedures("db", "main", null).Length);
		}
	}
}
