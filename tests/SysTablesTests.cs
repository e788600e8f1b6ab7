using System;
using System.Collections.Generic;
using System.Data;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class SysTablesTests {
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
			return new SqlCriteria(new SqlGeneralColumn(column), ComparisonType.EQUAL, new SqlValueExpression(value is string ? SqlValueType.STRING : SqlValueType.NUMBER, Convert.ToString(value)));
		}

		private static List<string> Rows(IResultSet result) {
			List<string> rows = new List<string>();
			while (result.Next()) {
				string row = "";
				for (int i = 0; i < result.GetMetadata().Length; i++) {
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
				ConnectionAdapter connection = fixture.Open("Database=other");
				connection.GetContext().RunCommand("shop", App.Serialization.BsonElement.Parse("{\"create\": \"bigOrders\", \"viewOn\": \"orders\", \"pipeline\": []}"));
				SqlSelectStatement select = Statement("sys_tables", Equal("SchemaName", "shop"), new SqlGeneralColumn("TableName"), new SqlGeneralColumn("TableType"));
				Assert.Equal(new[] { "customers|TABLE", "orders|TABLE", "bigOrders|VIEW" }, Rows(Run(connection, select, 0)));
				// The same select through the connection's data-access chain.
				Assert.Equal(new[] { "customers|TABLE", "orders|TABLE", "bigOrders|VIEW" }, Rows(connection.ExecuteQuery(select, null)));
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
				Assert.Equal(new[] { (int)DbType.String, (int)DbType.Int32, (int)DbType.Boolean, (int)DbType.Int32, (int)DbType.String }, Array.ConvertAll(result.GetMetadata(), c => c.GetDataType()));
				Assert.Equal(new[] { "_id|11|True|0|x", "name|16|False|1|x" }, Rows(result));
			}
		}

		[Fact]
		public void SysConnectionPropsGivesEachSettingWithItsCurrentValue() {
			using (ServerFixture fixture = new ServerFixture()) {
				ConnectionAdapter connection = fixture.Open("Database=shop");
				SqlCondition where = new SqlCondition(Equal("Name", "Database"), SqlLogicalOperator.Or, Equal("Name", "AuthMechanism"));
				IResultSet result = Select(connection, "sys_connection_props", where, new SqlGeneralColumn("Name"), new SqlGeneralColumn("Default"), new SqlGeneralColumn("Value"), new SqlGeneralColumn("Required"), new SqlGeneralColumn("Category"));
				Assert.Equal(new[] { "AuthMechanism|NONE|NONE|False|Authentication", "Database||shop|True|Database" }, Rows(result));
			}
		}

		[Fact]
		public void AnInsertOnASysTableIsAnError() {
			SqlInsertStatement insert = new SqlInsertStatement(null);
			insert.SetTable(new SqlTable("sys_tables"));
			Assert.Throws<App.Serialization.DataException>(() => Run(new ConnectionAdapter("Server=127.0.0.1;Database=db"), insert, 0));
		}

		[Fact]
		public void SchemaOnlyGivesTheColumnsAndNoRowsAndAnUnknownSysTableIsAnError() {
			ConnectionAdapter connection = new ConnectionAdapter("Server=127.0.0.1;Database=db");
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable("SYS_TABLES"));
			select.GetColumns().Add(new SqlWildcardColumn());
			IResultSet result = Run(connection, select, (int)CommandBehavior.SchemaOnly);
			Assert.Equal(6, result.GetMetadata().Length);
			Assert.False(result.Next());
			select.SetTable(new SqlTable("sys_nothing"));
			Assert.Throws<App.Serialization.DataException>(() => Run(connection, select, 0));
		}
	}
}
