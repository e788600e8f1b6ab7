using System;
using System.Data;
using System.Globalization;

namespace EvdeFen.Sql {
	/// <summary>
	/// CALL [catalog.][schema.]name [(argument, ...)]: each argument is ?, a named parameter
	/// (@name or :name), a 'string', a number, NULL, TRUE or FALSE. The statement reads itself
	/// from the tokenizer.
	/// </summary>
	internal class SqlCallSPStatement : SqlStatement {
		private SqlTable procedure;

		public SqlCallSPStatement(SqlTokenizer tokenizer, Dialect dialect) : base(dialect) {
			Expect(tokenizer, "CALL");
			string catalog = null;
			string schema = null;
			string name = ReadName(tokenizer);
			while (".".Equals(tokenizer.PeekToken())) {
				tokenizer.NextToken();
				catalog = schema;
				schema = name;
				name = ReadName(tokenizer);
			}
			procedure = new SqlTable(catalog, schema, name);
			if ("(".Equals(tokenizer.PeekToken())) {
				tokenizer.NextToken();
				if (")".Equals(tokenizer.PeekToken())) {
					tokenizer.NextToken();
				}
				else {
					int positional = 0;
					while (true) {
						parameterList.Add(ReadArgument(tokenizer, ref positional));
						string separator = tokenizer.NextToken();
						if (")".Equals(separator)) {
							break;
						}
						if (!",".Equals(separator)) {
							throw Error("',' or ')'", separator);
						}
					}
				}
			}
			if (";".Equals(tokenizer.PeekToken())) {
				tokenizer.NextToken();
			}
			if (tokenizer.PeekToken() != null) {
				throw Error("the end of the statement", tokenizer.PeekToken());
			}
		}

		internal override StatementType GetStatementType() {
			return StatementType.CALL;
		}

		public string GetSPName() {
			return procedure.GetName();
		}

		public override object Clone() {
			SqlCallSPStatement copy = (SqlCallSPStatement)base.Clone();
			copy.procedure = (SqlTable)procedure.Clone();
			return copy;
		}

		private static void Expect(SqlTokenizer tokenizer, string keyword) {
			string token = tokenizer.NextToken();
			if (!string.Equals(keyword, token, StringComparison.OrdinalIgnoreCase)) {
				throw Error(keyword, token);
			}
		}

		private static string ReadName(SqlTokenizer tokenizer) {
			string token = tokenizer.NextToken();
			if (token == null) {
				throw Error("a name", token);
			}
			char first = token[0];
			if (first == '"' || first == '`') {
				return token.Substring(1, token.Length - 2).Replace(new string(first, 2), new string(first, 1));
			}
			if (first == '[') {
				return token.Substring(1, token.Length - 2).Replace("]]", "]");
			}
			if (char.IsLetter(first) || first == '_') {
				return token;
			}
			throw Error("a name", token);
		}

		private static SqlValueExpression ReadArgument(SqlTokenizer tokenizer, ref int positional) {
			string token = tokenizer.NextToken();
			if (token == null) {
				throw Error("an argument", token);
			}
			if (token == "?") {
				return new SqlValueExpression(positional++);
			}
			if (token.Length > 1 && (token[0] == '@' || token[0] == ':')) {
				return new SqlValueExpression(token.Substring(1), null);
			}
			if (token[0] == '\'') {
				return new SqlValueExpression(SqlValueType.STRING, token.Substring(1, token.Length - 2).Replace("''", "'"));
			}
			bool negative = false;
			if (token == "-" || token == "+") {
				negative = token == "-";
				token = tokenizer.NextToken();
				if (token == null || !(char.IsDigit(token[0]) || token[0] == '.')) {
					throw Error("a number", token);
				}
			}
			if (char.IsDigit(token[0]) || token[0] == '.') {
				string number = negative ? "-" + token : token;
				long integer;
				decimal fraction;
				if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer)) {
					return new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, integer));
				}
				if (decimal.TryParse(number, NumberStyles.Number, CultureInfo.InvariantCulture, out fraction)) {
					return new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, fraction));
				}
				throw Error("a number", token);
			}
			if (string.Equals(token, "NULL", StringComparison.OrdinalIgnoreCase)) {
				return new SqlValueExpression(new SqlValue(SqlValueType.NULL, null));
			}
			if (string.Equals(token, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(token, "FALSE", StringComparison.OrdinalIgnoreCase)) {
				return new SqlValueExpression(new SqlValue(SqlValueType.BOOLEAN, string.Equals(token, "TRUE", StringComparison.OrdinalIgnoreCase)));
			}
			throw Error("an argument", token);
		}

		private static Exception Error(string expected, string found) {
			return new SyntaxErrorException("Syntax error in CALL: expected " + expected + " but found " + (found != null ? "'" + found + "'" : "the end") + ".");
		}
	}
}
