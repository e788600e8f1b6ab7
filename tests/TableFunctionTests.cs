/*
 * Queries procedures used as table-valued functions in FROM. FromFunction builds such a query as a
 * nameless SqlTable that carries the function and its string arguments. Tests run these through
 * the connection's ExecuteQuery on an in-process ServerFixture, or through ProcedureQueryStatement
 * in schema-only mode. They check the DOCUMENT result column, the argument count limit, a NUMBER
 * argument and an alias.
 */
using System;
using System.Data;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class TableFunctionTests {
		/// <summary>SELECT columns FROM function('argument', ...).</summary>
		private static SqlSelectStatement FromFunction(string function, string[] arguments, params SqlColumn[] columns) {
			SqlCollection<SqlExpression> values = new SqlCollection<SqlExpression>();
			foreach (string argument in arguments) {
				values.Add(new SqlValueExpression(SqlValueType.STRING, argument));
			}
			SqlSelectStatement select = new SqlSelectStatement(null);
			// A null name and schema with a function make a table-valued function, read back
			// through GetTableValueFunction.
			select.SetTable(new SqlTable(null, null, new SqlFormulaColumn(function, null, values)));
			foreach (SqlColumn column in columns) {
				select.GetColumns().Add(column);
			}
			return select;
		}

		[Fact]
		public void SelectFromGetDocumentReturnsItsRows() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "people", new BsonDocument("name", "ann").Add("age", 30), new BsonDocument("name", "bob").Add("age", 40));
				ConnectionAdapter connection = fixture.Open("Database=db");
				// An ordinary select first, on the same connection (its data-access chain).
				SqlSelectStatement ordinary = new SqlSelectStatement(null);
				ordinary.SetTable(new SqlTable("people"));
				ordinary.GetColumns().Add(new SqlWildcardColumn());
				Assert.True(connection.ExecuteQuery(ordinary, null).Next());
				// The filter on age 40 matches only bob's document, so a second Next is false.
				IResultSet result = connection.ExecuteQuery(FromFunction("GetDocument", new[] { "people", "{\"age\": 40}", "{}" }, new SqlWildcardColumn()), null);
				Assert.True(result.Next());
				// The whole document comes back in the single DOCUMENT column.
				Assert.Equal("DOCUMENT", Assert.Single(result.GetMetadata()).GetColumnName());
				Assert.Contains("\"bob\"", Convert.ToString(result.GetValue(0)));
				Assert.False(result.Next());
			}
		}

		[Fact]
		public void MoreArgumentsThanTheProcedureDeclaresIsAnError() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = fixture.Open("Database=db");
				// Another function first, on the same connection: its parameters are not the ones checked.
				connection.ExecuteQuery(FromFunction("GetDocument", new[] { "people", "{}", "{}" }, new SqlWildcardColumn()), null);
				// Its two inputs are counted, not its result column DOCUMENT.
				SqlSelectStatement select = FromFunction("SearchDocument", new[] { "people", "1", "x" }, new SqlWildcardColumn());
				// The three arguments exceed the two declared inputs, and the earlier GetDocument
				// call on this connection does not change which parameters are checked.
				App.Serialization.DataException error = Assert.Throws<App.Serialization.DataException>(() => connection.ExecuteQuery(select, null));
				Assert.Contains("'SearchDocument' should have no more than 2 parameters", error.Message);
			}
		}

		[Fact]
		public void ANumberArgumentReachesTheProcedureAsANumber() {
			using (ServerFixture fixture = new ServerFixture()) {
				// SELECT * FROM eval('function (a) { return a + 1; }', 41)
				SqlSelectStatement select = FromFunction("eval", new[] { "function (a) { return a + 1; }" }, new SqlWildcardColumn());
				// Added as a NUMBER after the string argument, so a + 1 in the script gives 42.
				select.GetTable().GetTableValueFunction().GetParameters().Add(new SqlValueExpression(SqlValueType.NUMBER, "41"));
				IResultSet result = fixture.Open("Database=db").ExecuteQuery(select, null);
				Assert.True(result.Next());
				Assert.Equal("42", result.GetValue(0));
			}
		}

		[Fact]
		public void AProcedureQueriedAsATableInSchemaOnlyModeGivesItsResultColumnsAndNoRows() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("db", "people", new BsonDocument("name", "ann"));
				ConnectionAdapter connection = fixture.Open("Database=db");
				string[] arguments = { "people", "{}", "{}" };
				// With SchemaOnly the metadata is filled in, but Next is false at once.
				IResultSet all = new ProcedureQueryStatement().Execute(connection, new SqlParser(FromFunction("GetDocument", arguments, new SqlWildcardColumn())), null, (int)CommandBehavior.SchemaOnly);
				Assert.Equal("DOCUMENT", Assert.Single(all.GetMetadata()).GetColumnName());
				Assert.False(all.Next());
				// A named result column keeps its name under an alias.
				SqlGeneralColumn aliased = new SqlGeneralColumn("DOCUMENT");
				aliased.SetAlias("doc");
				ColumnInfo column = Assert.Single(new ProcedureQueryStatement().Execute(connection, new SqlParser(FromFunction("GetDocument", arguments, aliased)), null, (int)CommandBehavior.SchemaOnly).GetMetadata());
				// Under the alias the column keeps DOCUMENT as its name and takes doc as its query
				// name.
				Assert.Equal("DOCUMENT|doc", column.GetColumnName() + "|" + column.GetQueryName());
			}
		}
	}
}
