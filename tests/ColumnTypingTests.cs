/*
 * Checks that result columns built from a formula, a constant, a plain column and binary
 * operations report the data type and size worked out for them, and that each value is evaluated
 * in that type. Each query runs against the single-row DUAL table through DualTests.RunOnDual, so
 * every result has one row to read.
 */
using System;
using System.Data;
using App.Serialization;
using EvdeFen.Sql;
using Xunit;

namespace DataAccess.Tests {
	public class ColumnTypingTests {
		/// <summary>
		/// Keeps the literal text as written, so "2" and "2.0" lead to different result types, as
		/// the division test relies on.
		/// </summary>
		private static SqlValueExpression Number(string text) {
			return new SqlValueExpression(SqlValueType.NUMBER, text);
		}

		[Fact]
		public void ResultColumnsOfAFormulaAConstantAndAPlainColumnCarryTheirWorkedOutTypes() {
			// SELECT COUNT(*) AS n, 'a', DUMMY FROM DUAL
			SqlCollection<SqlExpression> star = new SqlCollection<SqlExpression>();
			// The wildcard is COUNT's single argument, so counting DUAL's one row gives the 1 read
			// back at the end.
			star.Add(new SqlWildcardColumn());
			IResultSet result = DualTests.RunOnDual(null,
				new SqlFormulaColumn("COUNT", "n", star),
				new SqlConstantColumn("'a'", null, new SqlValue(SqlValueType.STRING, "a")),
				new SqlGeneralColumn("DUMMY"));
			ColumnInfo[] columns = result.GetMetadata();
			Assert.Equal((int)DbType.Int32, columns[0].GetDataType());
			Assert.Equal("n", columns[0].GetQueryName());
			Assert.Equal((int)DbType.String, columns[1].GetDataType());
			// Both text columns are DbType.String but differ in size: the string constant reports
			// 2000 and DUMMY reports 255.
			Assert.Equal(2000, columns[1].GetColumnSize());
			Assert.Equal((int)DbType.String, columns[2].GetDataType());
			Assert.Equal(255, columns[2].GetColumnSize());
			Assert.True(result.Next());
			Assert.Equal(1, result.GetValue(0));
		}

		[Fact]
		public void AnOperationIsComputedInTheTypeItIsGiven() {
			// SELECT 7 / 2, 7 / 2.0, 'a' + 1 FROM DUAL: integer division, decimal division, text joined.
			IResultSet result = DualTests.RunOnDual(null,
				new SqlOperationColumn("7 / 2", null, Number("7"), "/", Number("2")),
				new SqlOperationColumn("7 / 2.0", null, Number("7"), "/", Number("2.0")),
				new SqlOperationColumn("'a' + 1", null, new SqlValueExpression(SqlValueType.STRING, "a"), "+", Number("1")));
			ColumnInfo[] columns = result.GetMetadata();
			Assert.Equal(new[] { (int)DbType.Int32, (int)DbType.Decimal, (int)DbType.String }, Array.ConvertAll(columns, c => c.GetDataType()));
			Assert.True(result.Next());
			// With two integer operands, 7 / 2 stays integer and gives 3; the "2.0" operand makes
			// the second column Decimal and gives 3.5m.
			Assert.Equal(3, result.GetValue(0));
			Assert.Equal(3.5m, result.GetValue(1));
			Assert.Equal("a1", result.GetValue(2));
		}

		[Fact]
		public void ArithmeticOnTextThatIsNoNumberIsAnError() {
			// Evaluated directly without a query; '+' joins text (the "a1" above), but '-' on text
			// that is no number throws instead.
			SqlOperationColumn minus = new SqlOperationColumn("'a' - 1", null, new SqlValueExpression(SqlValueType.STRING, "a"), "-", Number("1"));
			Assert.Throws<EvaluateException>(() => minus.Evaluate());
		}
	}
}
