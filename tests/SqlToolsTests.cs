/*
 * Checks the static SQL text helpers of SqlTools by comparing the text they return, with no
 * database involved. The helpers covered are identifier, string and comment quoting, .NET values
 * written as T-SQL literals, DECLARE blocks built from parameters, unique column names, and WHERE
 * fragments chosen by comparator name. One test switches the current culture and restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Dornetor;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DataAccess.Tests
{
	public class SqlToolsTests
	{
		[Fact]
		public void BuildsIdentifiersLiteralsAndValues()
		{
			// The closing bracket inside the name is doubled, and FromIdentifier reverses this
			// below.
			Assert.Equal("[a]]b]", SqlTools.ToSafeIdentifier("a]b"));
			Assert.Equal("\"a\"\"b\"", SqlTools.ToSafeIdentifier("a\"b", '"', '"'));
			Assert.Equal("[s].[t]", SqlTools.ToSafeIdentifier("s", "t"));
			Assert.Equal("a]b", SqlTools.FromIdentifier("[a]]b]"));
			Assert.Equal("'O''Brien'", SqlTools.ToSafeString("O'Brien"));
			Assert.Equal("N'é'", SqlTools.ToSafeUnicodeString("é"));
			Assert.Equal("NULL", SqlTools.StringifyValue(null));
			Assert.Equal("42", SqlTools.StringifyValue((int?)42));
			// A DateTime is written quoted in round-trip form with seven fractional digits, and a
			// DateTimeOffset also keeps its offset.
			Assert.Equal("'2024-01-02T03:04:05.0000000'", SqlTools.StringifyValue(new DateTime(2024, 1, 2, 3, 4, 5)));
			Assert.Equal("'2024-01-02T03:04:05.0000000+02:00'", SqlTools.StringifyValue(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(2))));
			// Nested arrays are written recursively in brackets, joined by commas without spaces.
			Assert.Equal("[1,[2,3]]", SqlTools.Stringify(new object[] { 1, new[] { 2, 3 } }));
			// The line break is removed, so the text stays a single-line comment.
			Assert.Equal("-- ab", SqlTools.ToSafeComment("a\r\nb"));
		}

		[Fact]
		public void WritesNumbersInvariantBitsAsDigitsAndNullsAsNull()
		{
			var culture = CultureInfo.CurrentCulture;
			// German formatting uses a decimal comma, so getting "1.5" below shows the output does
			// not follow the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal("1.5", SqlTools.StringifyValue(1.5));
				Assert.Equal("1", SqlTools.StringifyValue(true));
				Assert.Null(SqlTools.Stringify(null));
				// A null element leaves an empty slot, while a null argument gives null rather
				// than "NULL".
				Assert.Equal("[1,]", SqlTools.Stringify(new object[] { 1, null }));
				// The declared type follows the .NET type: bool as Bit, Guid as quoted
				// UniqueIdentifier, DBNull as NVarChar set to NULL, double as Float. Statements
				// are joined by Environment.NewLine, hence the Replace.
				Assert.Equal("DECLARE @b AS Bit = 0;\r\nDECLARE @g AS UniqueIdentifier = '00000000-0000-0000-0000-000000000000';\r\nDECLARE @n AS NVarChar = NULL;\r\nDECLARE @f AS Float = 2.5;".Replace("\r\n", Environment.NewLine),
					SqlTools.GenerateParametersDeclaration(new Dictionary<string, object> { { "@b", false }, { "@g", Guid.Empty }, { "@n", DBNull.Value }, { "@f", 2.5 } }));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void BuildsUniqueColumnNames()
		{
			string name = "DornetorId";
			// With "DornetorId (1)" taken, the expected name is "DornetorId (2)".
			SqlTools.BuildValidColumnName(ref name, new[] { "DornetorId (1)" });
			Assert.Equal("DornetorId (2)", name);
			string longName = new string('x', 200);
			// The 200-character name is cut so that it plus " (1)" gives 124 + 4 = 128 characters,
			// which differs from the taken name.
			SqlTools.BuildValidColumnName(ref longName, new[] { new string('x', 128) });
			Assert.Equal(new string('x', 124) + " (1)", longName);
		}

		[Fact]
		public void BuildsDeclareBlock()
		{
			var decimalParameter = new SqlParameter("@d", SqlDbType.Decimal) { Precision = 10, Scale = 2, Value = 1.5m };
			// The size shows as NVarChar(20) and the quote in the value is doubled. Precision and
			// scale show as Decimal(10,2).
			var text = SqlTools.GenerateParametersDeclaration(new[] { new SqlParameter("@s", SqlDbType.NVarChar, 20) { Value = "x'y" }, decimalParameter });
			Assert.Equal("DECLARE @s AS NVarChar(20) = 'x''y';\r\nDECLARE @d AS Decimal(10,2) = 1.5;".Replace("\r\n", Environment.NewLine), text);
			Assert.Equal("DECLARE @n AS Int = 7;", SqlTools.GenerateParametersDeclaration(new Dictionary<string, object> { { "@n", 7 } }));
		}

		[Theory]
		[InlineData("equals", "c = @p")]
		[InlineData("notequal", "c <> @p")]
		[InlineData("greaterthanorequal", "c >= @p")]
		[InlineData("lessthan", "c < @p")]
		[InlineData("isnull", "c IS NULL")]
		[InlineData("contains", "c LIKE '%'+@p+'%'")]
		[InlineData("notstartwith", "c NOT LIKE @p+'%'")]
		[InlineData("endswith", "c LIKE '%'+@p")]
		public void BuildsConditions(string comparator, string expected)
		{
			// Comparators are lowercase names, and the LIKE forms concatenate '%' with the
			// parameter in the SQL text.
			Assert.Equal(expected, SqlTools.GenerateCondition("c", comparator, "@p"));
		}

		[Fact]
		public void BuildsListConditionsAndRejectsUnknownComparator()
		{
			Assert.Equal("c BETWEEN 1 AND 2", SqlTools.GenerateCondition("c", "between", new[] { "1", "2" }));
			// The duplicate "1" is dropped.
			Assert.Equal("c IN (1,2)", SqlTools.GenerateCondition("c", "oneof", new[] { "1", "2", "1" }));
			// With the flag set, the single item is a comma-separated parameter that STRING_SPLIT
			// splits.
			Assert.Equal("c NOT IN (SELECT value FROM STRING_SPLIT(@l,','))", SqlTools.GenerateCondition("c", "notoneof", new[] { "@l" }, true));
			// "Equals" with a capital letter is not matched.
			Assert.Throws<NotImplementedException>(() => SqlTools.GenerateCondition("c", "Equals", "@p"));
		}
	}
}
