using System;
using System.Collections.Generic;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;
using static DataAccess.Tests.SelectTests;

namespace DataAccess.Tests {
	public class AggregateTests {
		/// <summary>
		/// Wraps one argument column in a formula column named after the function, with an optional
		/// alias such as "total".
		/// </summary>
		internal static SqlFormulaColumn Function(string name, SqlColumn argument, string alias = null) {
			SqlCollection<SqlExpression> arguments = new SqlCollection<SqlExpression>();
			arguments.Add(argument);
			return new SqlFormulaColumn(name, alias, arguments);
		}

		/// <summary>
		/// Oslo holds amounts 10, 5 and 40, and Rome holds 25 and 15. In id order, rep is "a",
		/// null, missing, "b" and "a", so a count over rep, a distinct count and a row count can
		/// all differ.
		/// </summary>
		internal static void SeedSales(ServerFixture f) {
			f.Server.Insert("db", "sales",
				new BsonDocument { { "_id", 1 }, { "city", "Oslo" }, { "amount", 10 }, { "rep", "a" } },
				new BsonDocument { { "_id", 2 }, { "city", "Rome" }, { "amount", 25 }, { "rep", BsonNull.Value } },
				new BsonDocument { { "_id", 3 }, { "city", "Oslo" }, { "amount", 5 } },
				new BsonDocument { { "_id", 4 }, { "city", "Oslo" }, { "amount", 40 }, { "rep", "b" } },
				new BsonDocument { { "_id", 5 }, { "city", "Rome" }, { "amount", 15 }, { "rep", "a" } });
		}

		private static List<object[]> Run(ConnectionAdapter c, SqlSelectStatement select) {
			IDataCommand command = new CommandFactory(c, c.GetContext(), select, null, false).CreateCommand();
			// The test fails if the factory picks any other command type for these selects.
			Assert.IsType<DistinctCommand>(command);
			return Rows(command.Execute());
		}

		[Fact]
		public void AggregatesOverAllDocumentsGiveTheirNumbers() {
			using (ServerFixture f = new ServerFixture()) {
				SeedSales(f);
				ConnectionAdapter c = f.Open("Database=db;Pagesize=2");
				// SELECT COUNT(*), COUNT(rep), SUM(amount), AVG(amount), MIN(amount), MAX(amount), COUNT_DISTINCT(rep) FROM sales WHERE amount > 5
				SqlSelectStatement select = Select("sales", Function("COUNT", new SqlWildcardColumn()), Function("COUNT", new SqlGeneralColumn("rep")),
					Function("SUM", new SqlGeneralColumn("amount"), "total"), Function("AVG", new SqlGeneralColumn("amount")),
					Function("MIN", new SqlGeneralColumn("amount")), Function("MAX", new SqlGeneralColumn("amount")), Function("COUNT_DISTINCT", new SqlGeneralColumn("rep")));
				// amount > 5 drops only document 3, leaving amounts 10, 25, 40 and 15: count 4,
				// sum 90, average 22.5, min 10 and max 40.
				select.SetCriteria(Where("amount", ComparisonType.BIGGER, new SqlValueExpression(SqlValueType.NUMBER, "5")));
				List<object[]> rows = Run(c, select);
				// The remaining reps are "a", null, "b" and "a". COUNT(rep) is expected to skip
				// the null and give 3, while COUNT_DISTINCT is expected to count the null as one
				// of three distinct values.
				Assert.Equal(new object[] { 4, 3, 90, 22.5, 10, 40, 3 }, Assert.Single(rows));
				// Over no documents, through the connection: one row, the counts 0 and the others null.
				select.SetCriteria(Where("amount", ComparisonType.BIGGER, new SqlValueExpression(SqlValueType.NUMBER, "1000")));
				Assert.Equal(new object[] { 0, 0, null, null, null, null, 0 }, Assert.Single(Rows(c.ExecuteQuery(select, null))));
			}
		}

		[Fact]
		public void GroupByAndDistinctGiveOneRowPerValue() {
			using (ServerFixture f = new ServerFixture()) {
				SeedSales(f);
				ConnectionAdapter c = f.Open("Database=db");
				// SELECT city, COUNT(*) AS n, SUM(amount) FROM sales GROUP BY city ORDER BY n DESC
				SqlSelectStatement select = Select("sales", new SqlGeneralColumn("city"), Function("COUNT", new SqlWildcardColumn(), "n"), Function("SUM", new SqlGeneralColumn("amount")));
				// Oslo has three documents summing to 55 and Rome has two summing to 40, so
				// descending order on n puts Oslo first.
				select.GetGroupBy().Add(new SqlGeneralColumn("city"));
				select.GetOrderBy().Add(new SqlOrderSpec(new SqlGeneralColumn("n"), true));
				List<object[]> rows = Run(c, select);
				Assert.Equal(2, rows.Count);
				Assert.Equal(new object[] { "Oslo", 3, 55 }, rows[0]);
				Assert.Equal(new object[] { "Rome", 2, 40 }, rows[1]);

				// SELECT DISTINCT city FROM sales ORDER BY city LIMIT 1
				SqlSelectStatement distinct = Select("sales", new SqlGeneralColumn("city"));
				distinct.SetDistinct(true);
				distinct.GetOrderBy().Add(new SqlOrderSpec(new SqlGeneralColumn("city"), false));
				// Only two distinct cities exist, in ascending order, and setting the limit to 1
				// below leaves a single row.
				Assert.Equal(new object[] { "Oslo", "Rome" }, Run(c, distinct).ConvertAll(r => r[0]).ToArray());
				distinct.SetLimit(1);
				Assert.Single(Run(c, distinct));
			}
		}
	}
}
