/*
 * Exercises PagedCursor, which is built from a connection and two page providers and read through
 * AddKey, HasMore, FetchPage and GetLastError. One test reads a live server fixture through
 * SyncedProvider. The others give the cursor a scripted ListProvider, whose queue hands out row
 * pages or exceptions in a fixed order. Together they check that rows repeated by shifting pages
 * or sharing a key value are dropped. They also check that a page-not-found error either ends the
 * cursor quietly or is thrown, depending on ThrowsKeyNotFound, and that a different DataException
 * is thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class PagedCursorTests {
		/// <summary>A provider handing out given pages (rows, or an error to raise) in turn.</summary>
		private sealed class ListProvider : IPageProvider {
			private readonly NameTableMap<string, object> attributes = new NameTableMap<string, object>();
			/// <summary>
			/// Pages in the order given to the constructor; each entry is either a row list or an
			/// Exception to throw in its place.
			/// </summary>
			private readonly Queue<object> pages = new Queue<object>();
			private readonly SQLQuery request;
			public ListProvider(SqlStatement statement, params object[] pages) {
				request = new SQLQuery(new SqlParser(statement), 0);
				foreach (object page in pages) {
					this.pages.Enqueue(page);
				}
			}
			public NameTableMap<string, object> Attributes { get { return attributes; } }
			public SQLQuery Request { get { return request; } }
			public void AddKey(string key) { }
			public void Reset() { }
			public bool HasMore() { return pages.Count > 0; }
			public string GetCursorToken() { return null; }
			/// <summary>
			/// An exception entry is thrown where its page would have been read, so a test can
			/// place a failure at any point in the sequence; calling past the end makes
			/// Queue.Dequeue throw InvalidOperationException.
			/// </summary>
			public WrappedList<MetadataRow> FetchPage() {
				object page = pages.Dequeue();
				if (page is Exception) {
					throw (Exception)page;
				}
				return (WrappedList<MetadataRow>)page;
			}
			public WrappedList<MetadataRow> PeekPage() { return null; }
			public ColumnTable GetSchema() { return null; }
		}

		private static SqlSelectStatement SelectFrom(string table, SqlColumn column) {
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable(table));
			select.GetColumns().Add(column);
			return select;
		}

		/// <summary>
		/// Builds one row per value, each holding that value as a string under the given column
		/// name; Values reads such a column back in row order.
		/// </summary>
		private static WrappedList<MetadataRow> Page(string column, params string[] values) {
			WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
			foreach (string value in values) {
				MetadataRow row = RowFactory.Create();
				row.SetString(column, value);
				rows.Add(row);
			}
			return rows;
		}

		private static List<string> Values(WrappedList<MetadataRow> rows, string column) {
			List<string> values = new List<string>();
			for (int i = 0; i < rows.GetItemCount(); i++) {
				values.Add(rows.GetItemAt(i).GetString(column));
			}
			return values;
		}

		[Fact]
		public void AQueryReadPageByPageGivesEveryMatchingRowOnceThoughPagesOverlap() {
			using (ServerFixture fixture = new ServerFixture()) {
				// Seeds seven pairs: ids 10 to 70 with n = 'x' and an extra field, plus ids 15 to
				// 75 with n = 'y' that the WHERE clause filters out.
				for (int id = 10; id <= 70; id += 10) {
					fixture.Server.Insert("db", "items", new BsonDocument { { "_id", id }, { "n", "x" }, { "extra", "e" } }, new BsonDocument { { "_id", id + 5 }, { "n", "y" } });
				}
				ConnectionAdapter connection = fixture.Open("Database=db;Pagesize=3");
				// SELECT _id, n FROM items WHERE n = 'x'
				SqlSelectStatement select = SelectFrom("items", new SqlGeneralColumn("_id"));
				select.GetColumns().Add(new SqlGeneralColumn("n"));
				select.SetCriteria(SelectTests.Where("n", ComparisonType.EQUAL, SelectTests.Text("x")));
				SQLQuery query = new SQLQuery(new SqlParser(select), 0);
				PagedCursor cursor = new PagedCursor(connection, new SyncedProvider(connection, query, 2), new SyncedProvider(connection, query, 2));
				List<string> ids = new List<string>();
				cursor.AddKey("next");
				while (cursor.HasMore()) {
					WrappedList<MetadataRow> rows = cursor.FetchPage();
					ids.AddRange(Values(rows, "_id"));
					// extra is stored on every matching document but is not in the SELECT list, so
					// each returned row must lack it.
					Assert.All(Values(rows, "extra"), Assert.Null);
					// True only after the first page, ids 10, 20 and 30; later pages push the
					// count past three, so the insert happens once.
					if (ids.Count == 3) {
						// Two matching rows sorted first shift the later pages: the next page repeats the last two rows read.
						fixture.Server.Insert("db", "items", new BsonDocument { { "_id", 1 }, { "n", "x" } }, new BsonDocument { { "_id", 2 }, { "n", "x" } });
					}
					cursor.AddKey("next");
				}
				// With ids 1 and 2 ahead of 10, the second page of three reads 20, 30 and 40, so
				// the cursor must drop 20 and 30. Rows 1 and 2 land before the read position and
				// never appear, leaving each original id exactly once and in order.
				Assert.Equal(new[] { "10", "20", "30", "40", "50", "60", "70" }, ids);
			}
		}

		[Fact]
		public void APageNotFoundEndsTheCursorUnlessThrowsKeyNotFound() {
			// A factory, because each ListProvider's queue is used up once; its single entry is a
			// DataException whose inner error is a RecordNotFoundException.
			Func<ListProvider> failing = () => new ListProvider(SelectFrom("items", new SqlWildcardColumn()), new DataException("Page", "gone", new RecordNotFoundException("no such page")));
			PagedCursor cursor = new PagedCursor(new ConnectionAdapter("SkipKeyDetection=true"), failing(), failing());
			// By default the not-found page reads as an empty page, ends the cursor and keeps the
			// error for GetLastError.
			Assert.Empty(cursor.FetchPage());
			Assert.False(cursor.HasMore());
			Assert.IsType<DataException>(cursor.GetLastError());
			// ThrowsKeyNotFound=true turns the same not-found page into an exception from
			// FetchPage.
			cursor = new PagedCursor(new ConnectionAdapter("SkipKeyDetection=true;ThrowsKeyNotFound=true"), failing(), failing());
			Assert.Throws<DataException>(() => cursor.FetchPage());
			// Another failure is never absorbed.
			cursor = new PagedCursor(new ConnectionAdapter("SkipKeyDetection=true"), failing(), new ListProvider(SelectFrom("items", new SqlWildcardColumn()), new DataException("Page", "down")));
			Assert.Throws<DataException>(() => cursor.FetchPage());
		}

		[Fact]
		public void ThePageAfterAMissingPageKeepsItsRows() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "items", new BsonDocument("_id", 1));
				SqlSelectStatement select = SelectFrom("items", new SqlGeneralColumn("_id"));
				// The paged provider first throws a not-found error and then offers rows 1 and 2,
				// which come from the list, not from the server's single document.
				ListProvider paged = new ListProvider(select, new DataException("Page", "gone", new RecordNotFoundException("no such page")), Page("_id", "1", "2"));
				PagedCursor cursor = new PagedCursor(fixture.Open("Database=db"), new ListProvider(select), paged);
				// The not-found error is passed over and the following page comes back whole.
				Assert.Equal(new[] { "1", "2" }, Values(cursor.FetchPage(), "_id"));
			}
		}

		[Fact]
		public void RowsKeyedByTheKeyColumnsAliasAreDeduplicatedWhenTheSourceResolvesAliases() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "items", new BsonDocument("_id", 1));
				ConnectionAdapter connection = fixture.Open("Database=db");
				((Dictionary<string, object>)typeof(ConnectionAdapter).GetField("options", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection))[DbOptions.SourceResolvesAliases] = true;
				SqlGeneralColumn key = new SqlGeneralColumn("_id");
				key.SetAlias("k");
				// The key _id is selected under the alias k, both pages hold their values under k,
				// and 2 is in both pages.
				ListProvider paged = new ListProvider(SelectFrom("items", key), Page("k", "1", "2"), Page("k", "2", "3"));
				PagedCursor cursor = new PagedCursor(connection, new ListProvider(SelectFrom("items", key)), paged);
				Assert.Equal(new[] { "1", "2" }, Values(cursor.FetchPage(), "k"));
				// The second page's 2 repeats a row already returned under the alias, so only 3 is
				// left.
				Assert.Equal(new[] { "3" }, Values(cursor.FetchPage(), "k"));
			}
		}
	}
}
