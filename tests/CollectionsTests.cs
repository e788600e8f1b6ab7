/*
 * Tests small collection helpers with no server: table lookup, ordering and visibility in
 * TableInfoCollection, ordering by a Hashtable rank, a statement cache that runs and clears its
 * entries, and an iterator slot pool that numbers and reuses slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Serialization;
using EvdeFen.Sql;
using Xunit;

namespace DataAccess.Tests {
	public class CollectionsTests {
		[Fact]
		public void TableInfoCollectionFindsOrdersAndFilters() {
			TableInfo orders = new TableInfo("db", "s2", "Orders", "TABLE", null, null, false, null);
			TableInfo hidden = new TableInfo("db", "s1", "Secret", "TABLE", null, null, true, new[] { "InternalTableName", "orders_raw" });
			TableInfo totals = new TableInfo("db", "s1", "Totals", "VIEW", null, null, false, null);
			TableInfoCollection tables = new TableInfoCollection(new[] { orders, hidden, totals });
			// Lookup by name ignores case.
			Assert.Same(totals, tables.GetByName("TOTALS"));
			// Database, schema and name must all match: Totals is at index 2 under s1 but is not
			// found under s2.
			Assert.Equal(2, tables.IndexOfTable("db", "s1", "totals"));
			Assert.Equal(-1, tables.IndexOfTable("db", "s2", "totals"));
			Assert.Throws<DataException>(() => tables.GetByName("missing"));
			TableInfo[] sorted = tables.GetAll();
			// The collection is itself the comparer. The expected order puts schema s1 before s2,
			// then Secret before Totals.
			Array.Sort(sorted, tables);
			Assert.Equal(new[] { hidden, totals, orders }, sorted);
			// A TableName pattern also matches the internal name; type 1001 hides hidden tables.
			Assert.True(tables.IsRowVisible(hidden, 0, "ORD%", "TableName"));
			Assert.False(tables.IsRowVisible(totals, 0, "ORD%", "TableName"));
			Assert.False(tables.IsRowVisible(hidden, 1001, null, null));
			TableTypeExtension types = new TableTypeExtension(new[] { "TABLE" }, new[] { "VIEW" });
			// The second array passed to TableTypeExtension holds the view types, so only the VIEW
			// table totals is kept.
			Assert.Equal(new[] { totals }, Array.FindAll(sorted, t => Array.IndexOf(types.GetViewTypes(), t.GetTableType()) >= 0));
		}

		[Fact]
		public void HashtableValueComparerOrdersByRank() {
			Hashtable ranks = new Hashtable();
			ranks["b"] = 2;
			ranks["a"] = 3;
			ranks["c"] = 1;
			HashtableValueComparer comparer = new HashtableValueComparer(ranks);
			string[] names = { "a", "b", "c" };
			// Names sort by their rank in the table: c has 1, b has 2 and a has 3.
			Array.Sort(names, comparer);
			Assert.Equal(new[] { "c", "b", "a" }, names);
			// A name missing from the table has no rank to unbox.
			Assert.Throws<NullReferenceException>(() => comparer.CompareTables("a", "zz"));
		}

		private sealed class Logger : ILogger {
			public List<string> Lines = new List<string>();
			public void Log(int level, string category, string message) {
				Lines.Add(level + ":" + message);
			}
		}

		private sealed class Statement : CachedStatement {
			public int Runs;
			public bool Fail;
			public override void Execute() {
				Runs++;
				if (Fail) {
					throw new InvalidOperationException("boom");
				}
			}
		}

		[Fact]
		public void StatementCacheRunsEveryStatementAndClears() {
			Logger logger = new Logger();
			App.Serialization.StatementCacheBase cache = new App.Serialization.StatementCacheBase(logger);
			Statement first = new Statement(), failing = new Statement { Fail = true }, last = new Statement(), removed = new Statement();
			cache.Store("first", first);
			cache.Store("failing", failing);
			cache.Store("removed", removed);
			cache.Store("last", last);
			Assert.Same(failing, cache.Find("failing"));
			cache.Remove("removed");
			Assert.Null(cache.Find("removed"));
			// The failing statement does not stop later ones, and the removed one never runs. The
			// failure is logged once at level 4 with its message, and the cache is empty
			// afterwards.
			cache.ExecuteAllAndClear();
			Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { first.Runs, failing.Runs, last.Runs, removed.Runs });
			Assert.Equal(new[] { "4:boom" }, logger.Lines);
			Assert.Null(cache.Find("first"));
		}

		[Fact]
		public void IteratorSlotPoolNumbersSlots() {
			IteratorSlotPool pool = new IteratorSlotPool();
			Assert.Equal(new[] { 0, 1, 2 }, new[] { pool.AcquireSlot(), pool.AcquireSlot(), pool.AcquireSlot() });
			pool.CloseSlot(2);
			pool.CloseSlot(0);
			// Closed slots are reported as strings in ascending order, and reading them empties
			// the report, so the next call is empty.
			Assert.Equal(new[] { "0", "2" }, pool.GetClosedSlots());
			Assert.Empty(pool.GetClosedSlots());
			// Reported slots wait for CloseAll before they are reused, lowest first.
			Assert.Equal(3, pool.AcquireSlot());
			pool.CloseAll();
			Assert.Equal(new[] { 0, 2 }, new[] { pool.AcquireSlot(), pool.AcquireSlot() });
			// Closing a slot number that was never handed out throws.
			Assert.Throws<DataException>(() => pool.CloseSlot(7));
		}
	}
}
