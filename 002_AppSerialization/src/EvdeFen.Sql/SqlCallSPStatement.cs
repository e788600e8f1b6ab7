/*
 * Parses a CALL statement straight from the token stream in its constructor. It keeps the
 * procedure name and adds one value expression per argument to the inherited parameter list.
 * Parsing is strict: a wrong keyword, a name not starting with a letter or underscore, a bad
 * separator, or any token after the end throws the SyntaxErrorException built by Error. Question
 * marks are numbered by where they appear, starting at 0.
 */
using System;
using System.Data;
using System.Globalization;

namespace EvdeFen.Sql {
	/// <summary>
	/// CALL name [(argument, ...)]: each argument is ?, a 'string' or a number. The statement
	/// reads itself from the tokenizer.
	/// </summary>
	internal class SqlCallSPStatement : SqlStatement {
		private readonly string procedureName;

		public SqlCallSPStatement(SqlTokenizer tokenizer, Dialect dialect) : base(dialect) {
			Expect(tokenizer, "CALL");
			procedureName = ReadName(tokenizer);
			// The argument list is optional, so CALL p with nothing after the name parses with no
			// parameters, just like CALL p().
			if ("(".Equals(tokenizer.PeekToken())) {
				tokenizer.NextToken();
				if (")".Equals(tokenizer.PeekToken())) {
					tokenizer.NextToken();
				}
				else {
					// Counts ? placeholders across the whole list: in CALL p(?, 'a', ?) the two
					// placeholders get 0 and 1.
					int positional = 0;
					while (true) {
						parameterList.Add(ReadArgument(tokenizer, ref positional));
						// The separator is taken, not peeked, so when the input ends before ')'
						// and NextToken gives null, the error reads "found the end".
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
			// Anything after the call, such as a second statement or a stray ')', is rejected
			// here.
			if (tokenizer.PeekToken() != null) {
				throw Error("the end of the statement", tokenizer.PeekToken());
			}
		}

		internal override StatementType GetStatementType() {
			return StatementType.CALL;
		}

		public string GetSPName() {
			return procedureName;
		}

		private static void Expect(SqlTokenizer tokenizer, string keyword) {
			string token = tokenizer.NextToken();
			// The keyword match ignores case, so call and Call are accepted.
			if (!string.Equals(keyword, token, StringComparison.OrdinalIgnoreCase)) {
				throw Error(keyword, token);
			}
		}

		private static string ReadName(SqlTokenizer tokenizer) {
			string token = tokenizer.NextToken();
			// Only the first character is checked; the rest of the token is kept as it stands.
			if (token == null || !(char.IsLetter(token[0]) || token[0] == '_')) {
				throw Error("a name", token);
			}
			return token;
		}

		private static SqlValueExpression ReadArgument(SqlTokenizer tokenizer, ref int positional) {
			string token = tokenizer.NextToken();
			if (token == null) {
				throw Error("an argument", token);
			}
			if (token == "?") {
				return new SqlValueExpression(positional++);
			}
			if (token[0] == '\'') {
				// Strips the outer quotes and turns each doubled quote into one, so the token
				// 'it''s' gives it's.
				return new SqlValueExpression(SqlValueType.STRING, token.Substring(1, token.Length - 2).Replace("''", "'"));
			}
			if (char.IsDigit(token[0]) || token[0] == '.') {
				long integer;
				decimal fraction;
				// NumberStyles.None allows digits only, so 42 becomes a long. 4.2, .5, and any run
				// of digits too large for a long fall through to the decimal parse.
				if (long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out integer)) {
					return new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, integer));
				}
				if (decimal.TryParse(token, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out fraction)) {
					return new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, fraction));
				}
				// Reached by tokens such as 1.2.3 or 1e5, which start like a number but fit
				// neither parse.
				throw Error("a number", token);
			}
			// Signed numbers such as -1, and bare names, end up here, since they start with none
			// of ?, a quote, a digit or a point.
			throw Error("an argument", token);
		}

		private static Exception Error(string expected, string found) {
			// The message quotes the token that was found, or says "the end" when that token is
			// null.
			return new SyntaxErrorException("Syntax error in CALL: expected " + expected + " but found " + (found != null ? "'" + found + "'" : "the end") + ".");
		}
	}
}
