/*
 * Checks that a collection's _id is reported as exactly one primary, unique index row, named
 * ORDERS_PRIMARYKEY for the table orders.
 */
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class PrimaryKeyTests {
		[Fact]
		public void TheKeyColumnIsOneIndexRowNamedAfterItsTable() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "orders", new BsonDocument { { "_id", 1 }, { "total", 5 } });
				// The catalog argument is null and the schema is the database name db.
				IndexInfo index = Assert.Single(fixture.Open("Database=db").GetDataAccess().GetIndexes(null, "db", "orders"));
				Assert.Equal("ORDERS_PRIMARYKEY", index.GetIndexName());
				Assert.Equal("_id", index.GetColumnName());
				Assert.Equal("orders", index.GetTableName());
				Assert.True(index.GetIsprimary());
				Assert.True(index.GetIsUnique());
			}
		}
	}
}
