/*
 * Covers schema discovery: listing the collections and views of a database other than the
 * connection's default, inferring columns and their types by sampling documents, bounding that
 * sample with RowScanDepth, attaching metadata to parsed columns through ColumnMetadataVisitor,
 * and reading a sample cursor past the server's first batch.
 */
using System.Linq;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class DiscoveryTests {
		private static string[] Names(ColumnInfo[] columns) {
			return columns.Select(c => c.GetColumnName()).ToArray();
		}

		[Fact]
		public void CollectionsAndViewsOfADatabase() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "orders", new BsonDocument("total", 5));
				fixture.Server.Insert("shop", "customers", new BsonDocument("name", "a"));
				ConnectionAdapter connection = fixture.Open("Database=other");
				// The view is made with the raw create command, so it exists only on the server,
				// and GetViews must report it apart from GetTables.
				connection.GetContext().RunCommand("shop", App.Serialization.BsonElement.Parse("{\"create\": \"bigOrders\", \"viewOn\": \"orders\", \"pipeline\": []}"));
				// The connection's default database is "other", so the "shop" argument selects the
				// collections; the names come back as customers, orders, not in insertion order,
				// and the view is not among them.
				Assert.Equal(new[] { "customers", "orders" }, connection.GetTables(null, "shop", null).Select(t => t.GetTableName()).ToArray());
				TableInfo view = Assert.Single(connection.GetViews(null, "shop", null));
				Assert.Equal("bigOrders", view.GetTableName());
				Assert.Equal("____SOURCE_VIEW", view.GetExtraInfo("____INTERNAL_TYPE"));
			}
		}

		[Fact]
		public void ColumnsOfACollectionFoundBySampling() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "people",
					new BsonDocument { { "_id", 1 }, { "name", BsonNull.Value }, { "address", new BsonDocument { { "city", "Oslo" }, { "zip", 150L } } }, { "tags", new BsonArray { "a", "b", "c" } } },
					new BsonDocument { { "_id", 2 }, { "name", "Ann" }, { "score", 1.5 } });
				ColumnInfo[] columns = fixture.Open("Database=shop;FlattenArrays=2").GetTableColumns(null, null, "people", new LoadOptions());
				// Nested documents become dotted names, and with FlattenArrays=2 the array gives a
				// column for itself and for elements 0 and 1 only, so "c" gets none; score, seen
				// only in the second document, follows the first document's fields.
				Assert.Equal(new[] { "_id", "name", "address.city", "address.zip", "tags", "tags.0", "tags.1", "score" }, Names(columns));
				// Paired with the names in order: the int _id gets 11, the long zip 12, the double
				// score 8, and the text, array and name columns 16, name taking its type from
				// "Ann" because its first value is null.
				Assert.Equal(new[] { 11, 16, 16, 12, 16, 16, 16, 8 }, columns.Select(c => c.GetDataType()).ToArray());
				Assert.True(columns[0].GetIsKey());
				Assert.False(columns[1].GetIsKey());
			}
		}

		[Fact]
		public void RowScanDepthBoundsTheSample() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "items", new BsonDocument("a", 1), new BsonDocument("a", 2), new BsonDocument("late", 3));
				// With depth 2 only the first two documents are sampled, so the field of the third
				// never becomes a column.
				Assert.DoesNotContain("late", Names(fixture.Open("Database=shop;RowScanDepth=2").GetTableColumns(null, null, "items", new LoadOptions())));
			}
		}

		[Fact]
		public void ColumnMetadataVisitorAnnotatesTheColumnsOfTheSelectAndItsCriteria() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "items", new BsonDocument { { "a", 1 }, { "b", "x" } });
				ConnectionAdapter connection = fixture.Open("Database=shop");
				SqlSelectStatement select = new SqlSelectStatement(null);
				select.SetTable(new SqlTable("items"));
				SqlColumn a = new SqlGeneralColumn("a"), b = new SqlGeneralColumn("b"), c = new SqlGeneralColumn("c");
				ISqlColumnMeta given = new SqlColumnMeta(null);
				c.SetMetadata(given);
				select.GetColumns().Add(a);
				select.GetColumns().Add(c);
				select.SetCriteria(new SqlCriteria(b, ComparisonType.EQUAL, new SqlValueExpression(SqlValueType.STRING, "x")));
				// The visitor is told the database and collection itself; it fills metadata for
				// the selected columns and for the column in the criteria.
				select.Accept(new ColumnMetadataVisitor(connection, "shop", "items"));
				Assert.NotNull(a.GetMetadata());
				Assert.NotNull(b.GetMetadata());
				// A column that already carries metadata keeps that very object, even though "c"
				// is not in the collection.
				Assert.Same(given, c.GetMetadata());
			}
		}

		[Fact]
		public void CursorSampleReadsEveryBatchOfItsOwnDatabase() {
			using (ServerFixture fixture = new ServerFixture()) {
				// More documents than the server's first batch (101), the last one with a field of its own.
				fixture.Server.Insert("shop", "items", Enumerable.Range(0, 120).Select(i => new BsonDocument(i < 119 ? "a" : "late", i)).ToArray());
				// The depth of -1 lets the sample reach all 120 documents, and the last one's
				// field is only seen if later batches are fetched from "shop", not from the
				// default database "other".
				ConnectionAdapter connection = fixture.Open("Database=other;RowScanDepth=-1");
				Assert.Contains("late", Names(connection.GetTableColumns(null, "shop", "items", new LoadOptions())));
			}
		}
	}
}
