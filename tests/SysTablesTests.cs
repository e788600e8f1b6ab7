/*
 * Queries the virtual sys_ tables and DUAL, either through MetadataQueryDataAccess directly or
 * through the connection's ExecuteQuery. The sys_ tables list tables and views, the last insert's
 * ids, the statement history, sampled columns and connection settings. Statement and Equal build
 * the statements as trees, and Rows flattens each result into "|"-joined strings. Most tests seed
 * an in-process ServerFixture with BsonDocuments, while the last two use a connection that is
 * never opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class SysTablesTests {
		/// <summary>
		/// Wraps the statement in a SqlParser and SQLQuery for a new MetadataQueryDataAccess.
		/// behavior carries CommandBehavior flags, with 0 as a normal read.
		/// </summary>
		private static IResultSet Run(ConnectionAdapter connection, SqlStatement statement, int behavior) {
			MetadataQueryDataAccess access = new MetadataQueryDataAccess(connection);
			return access.ExecuteQuery(access.CreateStatement(new SQLQuery(new SqlParser(statement), 0)), null, behavior);
		}

		private static SqlSelectStatement Statement(string table, SqlConditionNode where, params SqlColumn[] columns) {
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable(table));
			foreach (SqlColumn column in columns) {
				select.GetColumns().Add(column);
			}
			select.SetCriteria(where);
			return select;
		}

		private static IResultSet Select(ConnectionAdapter connection, string table, SqlConditionNode where, params SqlColumn[] columns) {
			return Run(connection, Statement(table, where, columns), 0);
		}

		private static SqlCriteria Equal(string column, object value) {
			// A string becomes a STRING literal and anything else a NUMBER literal from its text.
			return new SqlCriteria(new SqlGeneralColumn(column), ComparisonType.EQUAL, new SqlValueExpression(value is string ? SqlValueType.STRING : SqlValueType.NUMBER, Convert.ToString(value)));
		}

		private static List<string> Rows(IResultSet result) {
			List<string> rows = new List<string>();
			while (result.Next()) {
				string row = "";
				for (int i = 0; i < result.GetMetadata().Length; i++) {
					// A null value concatenates as nothing and so gives an empty field, as in
					// "1|INSERT people|1|True|".
					row += (i > 0 ? "|" : "") + result.GetValue(i);
				}
				rows.Add(row);
			}
			return rows;
		}

		[Fact]
		public void SysTablesListsTheCollectionsAndViewsOfTheSchemaTheWhereNames() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "orders", new BsonDocument("total", 5));
				fixture.Server.Insert("shop", "customers", new BsonDocument("name", "a"));
				fixture.Server.Insert("other", "items", new BsonDocument("a", 1));
				// The connection's database is other, so the WHERE on SchemaName is what selects
				// shop.
				ConnectionAdapter connection = fixture.Open("Database=other");
				// Adds a view over orders, which is listed as VIEW after the two collections.
				connection.GetContext().RunCommand("shop", App.Serialization.BsonElement.Parse("{\"create\": \"bigOrders\", \"viewOn\": \"orders\", \"pipeline\": []}"));
				SqlSelectStatement select = Statement("sys_tables", Equal("SchemaName", "shop"), new SqlGeneralColumn("TableName"), new SqlGeneralColumn("TableType"));
				Assert.Equal(new[] { "customers|TABLE", "orders|TABLE", "bigOrders|VIEW" }, Rows(Run(connection, select, 0)));
				// The same select through the connection's data-access chain.
				Assert.Equal(new[] { "customers|TABLE", "orders|TABLE", "bigOrders|VIEW" }, Rows(connection.ExecuteQuery(select, null)));
			}
		}

		[Fact]
		public void WhereOperatorsParametersAndAggregatesFilterSysTablesAsOnACollection() {
			using (ServerFixture fixture = new ServerFixture()) {
				foreach (string table in new[] { "items", "orders", "people" }) {
					fixture.Server.Insert("shop", table, new BsonDocument("a", 1));
				}
				ConnectionAdapter connection = fixture.Open("Database=shop");
				SqlGeneralColumn name = new SqlGeneralColumn("TableName");
				Func<SqlConditionNode, QueryParameterCollection, SqlColumn, List<string>> run = (where, parameters, column) => Rows(connection.ExecuteQuery(Statement("sys_tables", where, column), parameters));
				SqlCollection<SqlExpression> list = new SqlCollection<SqlExpression>();
				list.Add(new SqlValueExpression(SqlValueType.STRING, "people"));
				list.Add(new SqlValueExpression(SqlValueType.STRING, "orders"));
				QueryParameterCollection parameters = new QueryParameterCollection();
				parameters.Add(new QueryParameter(null, "people"));
				// NOT_EQUAL drops people.
				Assert.Equal(new[] { "items", "orders" }, run(new SqlCriteria(name, ComparisonType.NOT_EQUAL, new SqlValueExpression(SqlValueType.STRING, "people")), null, name));
				Assert.Equal(new[] { "orders", "people" }, run(new SqlCriteria(name, ComparisonType.IN, new SqlListExpression(list)), null, name));
				// No table has a Description, so IS NULL matches all three.
				Assert.Equal(3, run(new SqlCriteria(new SqlGeneralColumn("Description"), ComparisonType.IS_NULL, null), null, name).Count);
				// SqlValueExpression(0) is the placeholder at index 0, bound to the unnamed
				// "people".
				Assert.Equal(new[] { "people" }, run(new SqlCriteria(name, ComparisonType.EQUAL, new SqlValueExpression(0)), parameters, name));
				SqlCollection<SqlExpression> star = new SqlCollection<SqlExpression>();
				star.Add(new SqlWildcardColumn());
				Assert.Equal(new[] { "3" }, run(null, null, new SqlFormulaColumn("COUNT", null, star)));
				// COUNT(*) over no match still gives one row holding 0.
				Assert.Equal(new[] { "0" }, run(Equal("TableName", "none"), null, new SqlFormulaColumn("COUNT", null, star)));
				SqlCollection<SqlExpression> names = new SqlCollection<SqlExpression>();
				names.Add(name);
				// The names below "p" are items and orders, so MAX gives orders.
				Assert.Equal(new[] { "orders" }, run(new SqlCriteria(name, ComparisonType.SMALLER, new SqlValueExpression(SqlValueType.STRING, "p")), null, new SqlFormulaColumn("MAX", null, names)));
				// SELECT ? + 1, :name || '!' FROM DUAL
				parameters = new QueryParameterCollection();
				parameters.Add(new QueryParameter(null, 41));
				parameters.Add(new QueryParameter("name", "hi"));
				// The placeholder takes 41, so 41 + 1 = 42, and :name takes "hi" with "!"
				// appended.
				SqlSelectStatement dual = Statement("DUAL", null, new SqlOperationColumn("? + 1", null, new SqlValueExpression(0), "+", new SqlValueExpression(SqlValueType.NUMBER, "1")),
					new SqlOperationColumn(":name || '!'", null, new SqlValueExpression("name", null), "||", new SqlValueExpression(SqlValueType.STRING, "!")));
				Assert.Equal(new[] { "42|hi!" }, Rows(connection.ExecuteQuery(dual, parameters)));
			}
		}

		[Fact]
		public void SysIdentityListsTheIdsOfTheLastInsert() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "people", new BsonDocument("_id", 0));
				ConnectionAdapter connection = fixture.Open("Database=shop");
				foreach (string id in new[] { "a", "b" }) {
					SqlInsertStatement insert = new SqlInsertStatement(null);
					insert.SetTable(new SqlTable("people"));
					insert.GetColumns().Add(new SqlGeneralColumn("_id", new SqlValueExpression(SqlValueType.STRING, id)));
					connection.ExecuteQuery(insert, null);
				}
				// Only the last insert, b, is listed.
				Assert.Equal(new[] { "b|INSERT" }, Rows(connection.ExecuteQuery(Statement("sys_identity", null, new SqlGeneralColumn("Id"), new SqlGeneralColumn("Operation")), null)));
			}
		}

		[Fact]
		public void SysQueryStatsListsTheStatementsRunOnTheConnection() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "people", new BsonDocument("_id", 0));
				ConnectionAdapter connection = fixture.Open("Database=shop");
				SqlInsertStatement insert = new SqlInsertStatement(null);
				insert.SetTable(new SqlTable("people"));
				insert.GetColumns().Add(new SqlGeneralColumn("name", new SqlValueExpression(SqlValueType.STRING, "ann")));
				connection.ExecuteQuery(insert, null);
				SqlDropStatement drop = new SqlDropStatement(null);
				drop.SetTable(new SqlTable("nothing"));
				// Dropping a missing collection fails, but the attempt is still recorded.
				Assert.ThrowsAny<Exception>(() => connection.ExecuteQuery(drop, null));
				// Rows are numbered from 1 in run order: the insert affected 1 row and succeeded,
				// while the drop carries the server's error. The sys_querystats select itself is
				// not among the rows.
				List<string> rows = Rows(connection.ExecuteQuery(Statement("sys_querystats", null, new SqlGeneralColumn("QueryId"), new SqlGeneralColumn("Query"), new SqlGeneralColumn("RowsAffected"), new SqlGeneralColumn("Success"), new SqlGeneralColumn("Error")), null));
				Assert.Equal("1|INSERT people|1|True|", rows[0]);
				Assert.StartsWith("2|DROP nothing|0|False|", rows[1]);
				Assert.Contains("ns not found", rows[1]);
				Assert.Equal(2, rows.Count);
			}
		}

		[Fact]
		public void SysTableColumnsGivesTheSampledColumnsTypedAsTheResolverWorksThemOut() {
			using (ServerFixture fixture = new ServerFixture()) {
				fixture.Server.Insert("shop", "people", new BsonDocument { { "_id", 1 }, { "name", "Ann" } });
				fixture.Server.Insert("shop", "orders", new BsonDocument("total", 5));
				ConnectionAdapter connection = fixture.Open("Database=shop");
				SqlCollection<SqlExpression> ordinal = new SqlCollection<SqlExpression>();
				ordinal.Add(new SqlGeneralColumn("Ordinal"));
				// SELECT ColumnName, DataType, IsKey, MAX(Ordinal), 'x' FROM sys_tablecolumns WHERE TableName = 'people'
				IResultSet result = Select(connection, "sys_tablecolumns", Equal("TableName", "people"),
					new SqlGeneralColumn("ColumnName"), new SqlGeneralColumn("DataType"), new SqlGeneralColumn("IsKey"),
					new SqlFormulaColumn("MAX", "m", ordinal), new SqlConstantColumn("'x'", null, new SqlValue(SqlValueType.STRING, "x")));
				// The resolver types the names and the constant as String, DataType and
				// MAX(Ordinal) as Int32, and IsKey as Boolean.
				Assert.Equal(new[] { (int)DbType.String, (int)DbType.Int32, (int)DbType.Boolean, (int)DbType.Int32, (int)DbType.String }, Array.ConvertAll(result.GetMetadata(), c => c.GetDataType()));
				// The aggregate makes a single row, and 11 is DbType.Int32, the type of _id 1.
				Assert.Equal(new[] { "_id|11|True|1|x" }, Rows(result));
			}
		}

		[Fact]
		public void SysConnectionPropsGivesEachSettingWithItsCurrentValue() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = fixture.Open("Database=shop");
				SqlCondition where = new SqlCondition(Equal("Name", "Database"), SqlLogicalOperator.Or, Equal("Name", "AuthMechanism"));
				IResultSet result = Select(connection, "sys_connection_props", where, new SqlGeneralColumn("Name"), new SqlGeneralColumn("Default"), new SqlGeneralColumn("Value"), new SqlGeneralColumn("Required"), new SqlGeneralColumn("Category"));
				// Database has no default, takes shop from the connection string and is required.
				Assert.Equal(new[] { "AuthMechanism|NONE|NONE|False|Authentication", "Database||shop|True|Database" }, Rows(result));
			}
		}

		[Fact]
		public void AnInsertOnASysTableIsAnError() {
			SqlInsertStatement insert = new SqlInsertStatement(null);
			insert.SetTable(new SqlTable("sys_tables"));
			// The connection is never opened, and the insert on a sys_ table is refused.
			Assert.Throws<App.Serialization.DataException>(() => Run(new ConnectionAdapter("Server=127.0.0.1;Database=db"), insert, 0));
		}

		[Fact]
		public void SchemaOnlyGivesTheColumnsAndNoRowsAndAnUnknownSysTableIsAnError() {
			ConnectionAdapter connection = new ConnectionAdapter("Server=127.0.0.1;Database=db");
			SqlSelectStatement select = new SqlSelectStatement(null);
			// Upper-case SYS_TABLES still resolves.
			select.SetTable(new SqlTable("SYS_TABLES"));
			select.GetColumns().Add(new SqlWildcardColumn());
			// SchemaOnly gives the six sys_tables columns for * and no rows, even on an unopened
			// connection.
			IResultSet result = Run(connection, select, (int)CommandBehavior.SchemaOnly);
			Assert.Equal(6, result.GetMetadata().Length);
			Assert.False(result.Next());
			select.SetTable(new SqlTable("sys_nothing"));
			// An unknown sys_ name is a DataException.
			Assert.Throws<App.Serialization.DataException>(() => Run(connection, select, 0));
		}
	}
}
