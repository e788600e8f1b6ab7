/*
 * Checks which command class each factory picks for a statement and that the chosen command runs.
 * CommandFactory chooses by the aggregate-count option, by aggregate function and by collection
 * versus view; CommandFactoryBasic, QueryCommandFactory (driven by an SQLQuery and its
 * "collection" setting) and CreateTableCommandFactory are compared on the same statements. The
 * relational data model maps a child table onto an array inside the parent documents, for reading
 * and inserting. Seed data and statement helpers come from SelectTests and AggregateTests through
 * the static usings.
 */
using System;
using System.Collections.Generic;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;
using static DataAccess.Tests.SelectTests;
using static DataAccess.Tests.AggregateTests;

namespace DataAccess.Tests {
	public class DispatchTests {
		/// <summary>
		/// The statement is wrapped in an SQLQuery for the query-driven factory, and the optional
		/// "collection" setting is put in before the factory is built and CreateCommand runs.
		/// </summary>
		private static IDataCommand Factory(ConnectionAdapter c, SqlStatement statement, string collection = null) {
			SQLQuery query = new SQLQuery(new SqlParser(statement), 0);
			if (collection != null) {
				query.GetSettings().Put("collection", collection);
			}
			return new QueryCommandFactory(c, c.GetContext(), query, null).CreateCommand();
		}

		[Fact]
		public void EachFactoryGivesTheSelectCommandOfItsBranchAndItRuns() {
			using (ServerFixture f = new ServerFixture()) {
				SeedSales(f);
				ConnectionAdapter c = f.Open("Database=db");
				CreateView(c, "big", "sales");
				DataContext context = c.GetContext();
				SqlSelectStatement plain = Select("sales", new SqlGeneralColumn("city"));
				SqlSelectStatement sum = Select("sales", Function("SUM", new SqlGeneralColumn("amount")));
				// SELECT COUNT(rep) FROM sales WHERE city = 'Oslo', as a count command
				SqlSelectStatement count = Select("sales", Function("COUNT", new SqlGeneralColumn("rep")));
				count.SetCriteria(Where("city", ComparisonType.EQUAL, Text("Oslo")));
				// Set on the context's shared options before the factory is built; with it on, the
				// count statement becomes a CountAggregationCommand.
				context.GetOptions().EnableAggregateCount = true;

				IDataCommand command = new CommandFactory(c, context, count, null, false).CreateCommand();
				Assert.IsType<CountAggregationCommand>(command);
				IResultSet counted = command.Execute();
				Assert.True(counted.Next());
				// The value is read as Integer; the expected 2 is the number of seeded sales rows
				// matching the criteria.
				Assert.Equal(2, counted.GetValue(0, DataTypeEnum.Integer));
				Assert.IsType<DistinctCommand>(new CommandFactory(c, context, sum, null, false).CreateCommand());
				command = new CommandFactory(c, context, plain, null, false).CreateCommand();
				// "sales" is a collection yet the plain select goes through ViewSelectCommand,
				// while selecting from "big", the view over sales, gives FindCursorCommand.
				Assert.IsType<ViewSelectCommand>(command);
				Assert.Equal(5, Rows(command.Execute()).Count);
				Assert.IsType<FindCursorCommand>(new CommandFactory(c, context, Select("big", new SqlGeneralColumn("city")), null, false).CreateCommand());
				// The basic factory gives a plain SelectCommand for the same statement, returning
				// the same 5 rows.
				command = new CommandFactoryBasic(c, context, plain, null).CreateCommand();
				Assert.IsType<SelectCommand>(command);
				Assert.Equal(5, Rows(command.Execute()).Count);

				// A "collection" setting naming a view of the server: the table is read from it.
				command = Factory(c, Select("anything", new SqlGeneralColumn("amount")), "big");
				// The setting takes the place of the statement's table "anything", and reading
				// through the view gives FindCursorSimpleCommand over the same 5 rows.
				Assert.IsType<FindCursorSimpleCommand>(command);
				Assert.Equal(5, Rows(command.Execute()).Count);
				// Without the setting the query factory makes the same choices CommandFactory made
				// above.
				Assert.IsType<ViewSelectCommand>(Factory(c, plain));
				Assert.IsType<DistinctCommand>(Factory(c, sum));
				SQLQuery query = new SQLQuery(new SqlParser(Select("anything", new SqlGeneralColumn("amount"))), 0);
				query.GetSettings().Put("collection", "big");
				// Same query and setting as above, but this factory gives FindCursorCommand rather
				// than the simple variant.
				command = new CreateTableCommandFactory(c, context, query, null).CreateCommand();
				Assert.IsType<FindCursorCommand>(command);
				Assert.Equal(5, Rows(command.Execute()).Count);
			}
		}

		[Fact]
		public void ARelationalChildTableIsSelectedFromItsCollectionsArray() {
			using (ServerFixture f = new ServerFixture()) {
				f.Server.Insert("db", "orders",
					new BsonDocument { { "_id", 1 }, { "items", new BsonArray { new BsonDocument { { "sku", "a" }, { "qty", 2 } }, new BsonDocument { { "sku", "b" }, { "qty", 1 } } } } },
					new BsonDocument { { "_id", 2 }, { "items", new BsonArray { new BsonDocument { { "sku", "a" }, { "qty", 5 } } } } });
				// DataModel=RELATIONAL makes "orders_items" a child table of orders, one row per
				// element of each document's items array.
				ConnectionAdapter c = f.Open("Database=db;DataModel=RELATIONAL");
				// SELECT * FROM orders_items WHERE sku = 'a'
				SqlSelectStatement select = Select("orders_items", new SqlWildcardColumn());
				select.SetCriteria(Where("sku", ComparisonType.EQUAL, Text("a")));
				IDataCommand command = Factory(c, select);
				Assert.IsType<SelectCommand>(command);
				IResultSet result = command.Execute();
				// Each child row starts with P_id, the parent's _id, and _index, the element's
				// position in the array (a long), ahead of the element's own fields.
				Assert.Equal(new[] { "P_id", "_index", "sku", "qty" }, Array.ConvertAll(result.GetMetadata(), m => m.GetColumnName()));
				List<object[]> rows = Rows(result);
				// Only the elements with sku 'a' pass, one from each order, both at array position
				// 0.
				Assert.Equal(new object[] { 1, 0L, "a", 2 }, rows[0]);
				Assert.Equal(new object[] { 2, 0L, "a", 5 }, rows[1]);
				Assert.Equal(2, rows.Count);
				// Through the connection: INSERT INTO orders_items (P_id, sku) VALUES (2, 'a') adds an item to order 2, then selected.
				SqlInsertStatement insert = new SqlInsertStatement(null);
				insert.SetTable(new SqlTable("orders_items"));
				insert.GetColumns().Add(new SqlGeneralColumn("P_id", new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, 2))));
				insert.GetColumns().Add(new SqlGeneralColumn("sku", Text("a")));
				c.ExecuteQuery(insert, null);
				// The insert appended a second element to order 2's items array instead of making
				// a document, so the same select now finds 3 rows.
				Assert.Equal("a", f.Server.Documents("db", "orders")[1]["items"][1]["sku"].AsString);
				Assert.Equal(3, Rows(c.ExecuteQuery(select, null)).Count);
				// A table with no mapping is inserted into and counted as without the relational model.
				insert.SetTable(new SqlTable("orders"));
				// The same column values now create a whole document, taking orders from 2
				// documents to 3, as the count shows.
				c.ExecuteQuery(insert, null);
				Assert.Equal(3, Rows(c.ExecuteQuery(Select("orders", Function("COUNT", new SqlWildcardColumn())), null))[0][0]);
				// Without the relational model the name is no child table.
				Assert.Null(TableLookup.Find(new SqlTable("orders_items"), f.Open("Database=db")));
			}
		}
	}
}
