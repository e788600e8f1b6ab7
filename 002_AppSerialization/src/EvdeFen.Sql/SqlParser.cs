using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// A parsed statement with its original text and its kind.
	/// </summary>
	internal class SqlParser : ICloneable {
		private readonly string original;
		private readonly SqlStatement statement;
		private readonly StatementType type;

		/// <summary>
		/// A statement built in code; it has no original text.
		/// </summary>
		public SqlParser(SqlStatement statement) : this(null, statement, statement.GetStatementType()) {
		}

		public SqlParser(string original, SqlStatement statement, StatementType type) {
			this.original = original;
			this.statement = statement;
			this.type = type;
		}

		public SqlStatement GetStatement() {
			return statement;
		}

		/// <summary>
		/// The statement when it is a query, otherwise null.
		/// </summary>
		public SqlQueryStatement GetSelect() {
			return statement as SqlQueryStatement;
		}

		public StatementType GetStatementType() {
			return type;
		}

		public string GetOriginal() {
			return original;
		}

		/// <summary>
		/// A copy over a deep copy of the statement.
		/// </summary>
		public object Clone() {
			return new SqlParser(original, (SqlStatement)statement.Clone(), type);
		}
	}
}
