using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class DataAccessChainTests {
		[Fact]
		public void SelectOnACollectionRunsThroughTheChain() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "people", new BsonDocument { { "_id", 1 }, { "name", "Ann" } }, new BsonDocument { { "_id", 2 }, { "name", "Bo" } });
				ConnectionAdapter connection = fixture.Open("Database=db");
				// SELECT name FROM people WHERE _id = 2
				SqlSelectStatement select = new SqlSelectStatement(null);
				select.SetTable(new SqlTable("people"));
				select.GetColumns().Add(new SqlGeneralColumn("name"));
				select.SetCriteria(new SqlCriteria(new SqlGeneralColumn("_id"), ComparisonType.EQUAL, new SqlValueExpression(SqlValueType.NUMBER, "2")));
				IResultSet result = connection.ExecuteQuery(select, null);
				Assert.True(result.Next());
				Assert.Equal("Bo", result.GetValue(0));
				Assert.False(result.Next());
			}
		}
	}
}
