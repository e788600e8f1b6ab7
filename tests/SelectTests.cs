/*
 * Runs SELECT statements built from the SQL classes against seven seeded people and reads every
 * row back; the small builders and Rows are internal and also used by other test classes. One test
 * covers a find cursor paging through getMore batches with nested paths, an alias, positional and
 * named parameters and ordering. Others cover a first-batch-only command expanding * to sampled
 * columns and a LIKE on a number refused when the command is created. The last checks that a
 * server error from a view reaches the caller.
 */
using System;
using System.Collections.Generic;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using BsonElement = App.Serialization.BsonElement;
using Xunit;

namespace DataAccess.Tests {
	public class SelectTests {
		internal static SqlSelectStatement Select(string table, params SqlColumn[] columns) {
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable(table));
			foreach (SqlColumn column in columns) {
				select.GetColumns().Add(column);
			}
			return select;
		}

		internal static SqlCriteria Where(string column, ComparisonType op, SqlExpression value) {
			return new SqlCriteria(new SqlGeneralColumn(column), op, value);
		}

		internal static SqlValueExpression Text(string text) {
			return new SqlValueExpression(SqlValueType.STRING, text);
		}

		/// <summary>
		/// Drains the result set, sizing each row by the metadata column count and reading values
		/// by position.
		/// </summary>
		internal static List<object[]> Rows(IResultSet result) {
			List<object[]> rows = new List<object[]>();
			while (result.Next()) {
				object[] row = new object[result.GetMetadata().Length];
				for (int i = 0; i < row.Length; i++) {
					row[i] = result.GetValue(i);
				}
				rows.Add(row);
			}
			return rows;
		}

		private static BsonDocument Person(int id, string name, int age, string city) {
			// Each person nests a city and zip under address and carries one tag t<id> in an
			// array.
			return new BsonDocument { { "_id", id }, { "name", name }, { "age", age }, { "address", new BsonDocument { { "city", city }, { "zip", "z" + id } } }, { "tags", new BsonArray { "t" + id } } };
		}

		private static void SeedPeople(ServerFixture f) {
			// Ages 30, 41, 52, 25, 60, 45, 70; bob and fay live in Rome, the rest in Oslo.
			f.Server.Insert("db", "people", Person(1, "ann", 30, "Oslo"), Person(2, "bob", 41, "Rome"), Person(3, "cid", 52, "Oslo"),
				Person(4, "dan", 25, "Oslo"), Person(5, "eve", 60, "Oslo"), Person(6, "fay", 45, "Rome"), Person(7, "gus", 70, "Oslo"));
		}

		[Fact]
		public void FindCursorReadsTheMatchingRowsByTheirNestedPathsAcrossBatches() {
			using (ServerFixture f = new ServerFixture()) {
				SeedPeople(f);
				ConnectionAdapter c = f.Open("Database=db;Pagesize=2");
				// SELECT name, address.city AS city, tags FROM people
				// WHERE (age > ? AND address.city = 'Oslo') OR name = :who ORDER BY age DESC
				SqlSelectStatement select = Select("people", new SqlGeneralColumn("name"), new SqlGeneralColumn("address.city"), new SqlGeneralColumn("tags"));
				select.GetColumns().Get(1).SetAlias("city");
				// SqlValueExpression(0) is the ? bound to the first parameter, 28; :who is bound
				// to bob by name.
				select.SetCriteria(new SqlCondition(
					new SqlCondition(Where("age", ComparisonType.BIGGER, new SqlValueExpression(0)), SqlLogicalOperator.And, Where("address.city", ComparisonType.EQUAL, Text("Oslo"))),
					SqlLogicalOperator.Or, Where("name", ComparisonType.EQUAL, new SqlValueExpression("who", null))));
				select.GetOrderBy().Add(new SqlOrderSpec(new SqlGeneralColumn("age"), true));
				QueryParameterCollection parameters = new QueryParameterCollection();
				parameters.Add(new QueryParameter(null, 28));
				parameters.Add(new QueryParameter("who", "bob"));

				IResultSet result = new FindCursorCommand(c, c.GetContext(), select, parameters).Execute();
				// Oslo over 28 gives ann, cid, eve and gus but not dan at 25, bob joins through
				// the name test, and fay matches neither; by age descending that is 70, 60, 52,
				// 41, 30.
				List<object[]> rows = Rows(result);

				// 5 rows in batches of 2: the first batch and two getMore.
				Assert.Equal(new[] { "gus", "eve", "cid", "bob", "ann" }, rows.ConvertAll(r => (string)r[0]).ToArray());
				// The array column comes back as JSON text, and the alias city stands for the
				// nested address.city.
				Assert.Equal(new object[] { "gus", "Oslo", "[\"t7\"]" }, rows[0]);
				Assert.Equal("Rome", rows[3][1]);
				Assert.Equal(new[] { "name", "city", "tags" }, Array.ConvertAll(result.GetMetadata(), m => m.GetQueryName()));
			}
		}

		[Fact]
		public void StarInAFirstBatchOnlyCursorGivesEverySampledColumnWithInAndLike() {
			using (ServerFixture f = new ServerFixture()) {
				SeedPeople(f);
				ConnectionAdapter c = f.Open("Database=db;Pagesize=2");
				// SELECT * FROM people WHERE name LIKE '%a%' AND _id IN (1, 4, 6), first batch only
				SqlSelectStatement select = Select("people", new SqlWildcardColumn());
				SqlCollection<SqlExpression> ids = new SqlCollection<SqlExpression>();
				ids.Add(new SqlValueExpression(SqlValueType.NUMBER, "1"));
				ids.Add(new SqlValueExpression(SqlValueType.NUMBER, "4"));
				ids.Add(new SqlValueExpression(SqlValueType.NUMBER, "6"));
				// ann (1), dan (4) and fay (6) all contain a, but only the first batch of two is
				// read, giving ann and dan.
				select.SetCriteria(new SqlCondition(Where("name", ComparisonType.LIKE, Text("%a%")), SqlLogicalOperator.And, Where("_id", ComparisonType.IN, new SqlListExpression(ids))));

				IResultSet result = new FindCursorSimpleCommand(c, c.GetContext(), select, null).Execute();

				string[] names = Array.ConvertAll(result.GetMetadata(), m => m.GetColumnName());
				// address is flattened into one column per nested field.
				Assert.Equal(new[] { "_id", "name", "age", "address.city", "address.zip", "tags" }, names);
				List<object[]> rows = Rows(result);
				Assert.Equal(2, rows.Count);
				Assert.Equal(new object[] { 1, "ann", 30, "Oslo", "z1", "[\"t1\"]" }, rows[0]);
				Assert.Equal(4, rows[1][0]);
				// The caller's statement keeps its *.
				Assert.IsType<SqlWildcardColumn>(select.GetColumns().Get(0));
			}
		}

		[Fact]
		public void LikeOnANumericColumnIsRejectedBeforeAnyQuery() {
			using (ServerFixture f = new ServerFixture()) {
				SeedPeople(f);
				ConnectionAdapter c = f.Open("Database=db");
				SqlSelectStatement select = Select("people", new SqlGeneralColumn("name"));
				select.SetCriteria(Where("age", ComparisonType.LIKE, Text("3%")));
				// The LIKE on the numeric age is refused by CreateCommand, before Execute sends
				// any query.
				Assert.ThrowsAny<Exception>(() => new CommandFactory(c, c.GetContext(), select, null, false).CreateCommand());
				select.SetCriteria(Where("name", ComparisonType.LIKE, Text("a%")));
				// Only ann starts with a.
				Assert.Single(Rows(new CommandFactory(c, c.GetContext(), select, null, false).CreateCommand().Execute()));
			}
		}

		/// <summary>Creates a view on the server through the connection's session.</summary>
		internal static void CreateView(ConnectionAdapter c, string view, string source, params string[] stages) {
			// Builds { create: view, viewOn: source, pipeline: [ { stage: 1 }, ... ] } with type
			// codes 3 document, 2 string, 4 array and 16 int32, and runs it in database db
			// whatever the connection was opened on.
			BsonElement command = WireProtocol.Element(null, 3, null);
			command.AddChild(WireProtocol.Element("create", 2, view));
			command.AddChild(WireProtocol.Element("viewOn", 2, source));
			BsonElement pipeline = WireProtocol.Element("pipeline", 4, null);
			foreach (string stage in stages) {
				BsonElement document = WireProtocol.Element(null, 3, null);
				document.AddChild(WireProtocol.Element(stage, 16, 1));
				pipeline.AddChild(document);
			}
			command.AddChild(pipeline);
			c.GetContext().RunCommand("db", command);
		}

		[Fact]
		public void AFailedFindIsRaisedWithTheServersMessage() {
			using (ServerFixture f = new ServerFixture()) {
				SeedPeople(f);
				ConnectionAdapter c = f.Open("Database=db");
				CreateView(c, "broken", "people", "$bogus");
				// Creating the view with a bad stage goes through; the error comes when the find
				// on it runs, and must carry the server's message naming the stage.
				App.Serialization.DataException error = Assert.Throws<App.Serialization.DataException>(() => Rows(new FindCursorCommand(c, c.GetContext(), Select("broken", new SqlGeneralColumn("name")), null).Execute()));
				Assert.Contains("$bogus", error.Message);
			}
		}
	}
}
