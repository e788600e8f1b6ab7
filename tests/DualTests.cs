/*
 * Tests the DUAL pseudo-table: computed expressions and constants give one row, a star becomes its
 * DUMMY column, a false WHERE gives no row, and an unknown column or function fails. RunOnDual
 * builds SELECT ... FROM DUAL and runs DualTableQuery with a connection it does not open;
 * ColumnTypingTests uses it as well.
 */
using System;
using System.Data;
using App.Serialization;
using EvdeFen.Sql;
using Xunit;

namespace DataAccess.Tests {
	public class DualTests {
		internal static IResultSet RunOnDual(SqlConditionNode where, params SqlColumn[] columns) {
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable("DUAL"));
			foreach (SqlColumn column in columns) {
				select.GetColumns().Add(column);
			}
			// A null condition leaves the statement with no criteria, so the single row is
			// returned.
			select.SetCriteria(where);
			return new DualTableQuery().Execute(new ConnectionAdapter("Server=127.0.0.1;Database=db"), new SqlParser(select), null, 0);
		}

		private static SqlValueExpression Number(string text) {
			return new SqlValueExpression(SqlValueType.NUMBER, text);
		}

		[Fact]
		public void SelectOnePlusOneAndAConstantFromDualGivesOneComputedRow() {
			// SELECT 1 + 1 AS two, 'a' FROM DUAL
			IResultSet result = RunOnDual(null,
				new SqlOperationColumn("1 + 1", "two", Number("1"), "+", Number("1")),
				new SqlConstantColumn("'a'", null, new SqlValue(SqlValueType.STRING, "a")));
			Assert.True(result.Next());
			Assert.Equal(2, result.GetValue(0));
			Assert.Equal("a", result.GetValue(1));
			// Exactly one row: the second Next returns false.
			Assert.False(result.Next());
		}

		[Fact]
		public void StarOnDualIsItsDummyColumnAndLeavesTheCallersStatementAsItIs() {
			SqlSelectStatement select = new SqlSelectStatement(null);
			// The lowercase name still selects DUAL.
			select.SetTable(new SqlTable("dual"));
			select.GetColumns().Add(new SqlWildcardColumn());
			IResultSet result = new DualTableQuery().Execute(new ConnectionAdapter("Server=127.0.0.1;Database=db"), new SqlParser(select), null, 0);
			Assert.Equal("DUMMY", Assert.Single(result.GetMetadata()).GetColumnName());
			Assert.True(result.Next());
			Assert.Null(result.GetValue(0));
			// The star is expanded only for the result; the caller's statement still holds the
			// SqlWildcardColumn afterwards.
			Assert.IsType<SqlWildcardColumn>(select.GetColumns().Get(0));
		}

		[Fact]
		public void AFalseWhereGivesNoRow() {
			// SELECT 'a' FROM DUAL WHERE 2 > 10 (compared as numbers, not as text)
			IResultSet result = RunOnDual(new SqlCriteria(Number("2"), ComparisonType.BIGGER, Number("10")),
				new SqlConstantColumn("'a'", null, new SqlValue(SqlValueType.STRING, "a")));
			Assert.False(result.Next());
		}

		[Fact]
		public void AnUnknownColumnOrFunctionOnDualIsAnError() {
			// An unknown column raises DataException, while a function DUAL cannot evaluate raises
			// EvaluateException, so the two cases surface as different exception types.
			Assert.Throws<App.Serialization.DataException>(() => RunOnDual(null, new SqlGeneralColumn("nope")));
			Assert.Throws<EvaluateException>(() => RunOnDual(null, new SqlFormulaColumn("DOCUMENT", null, null)));
		}
	}
}
