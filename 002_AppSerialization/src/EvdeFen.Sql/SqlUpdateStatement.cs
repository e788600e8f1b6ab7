using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// UPDATE table SET columns with their values [WHERE criteria], or with a SELECT as source.
	/// </summary>
	internal class SqlUpdateStatement : SqlStatement {
		private SqlQueryStatement select;

		public SqlUpdateStatement(Dialect dialect) : base(dialect) {
		}

		internal override StatementType GetStatementType() {
			return StatementType.UPDATE;
		}

		/// <summary>
		/// The SELECT the statement takes its rows from; null for a plain UPDATE.
		/// </summary>
		public SqlQueryStatement GetSelect() {
			return select;
		}

		public void SetSelect(SqlQueryStatement select) {
			this.select = select;
		}

		public override object Clone() {
			SqlUpdateStatement copy = (SqlUpdateStatement)base.Clone();
			if (select != null) {
				copy.select = (SqlQueryStatement)select.Clone();
			}
			return copy;
		}
	}

	/// <summary>
	/// DELETE FROM table [WHERE criteria], or with a SELECT as source.
	/// </summary>
	internal class SqlDeleteStatement : SqlStatement {
		private SqlQueryStatement select;

		public SqlDeleteStatement(Dialect dialect) : base(dialect) {
		}

		internal override StatementType GetStatementType() {
			return StatementType.DELETE;
		}

		/// <summary>
		/// The SELECT the statement takes its rows from; null for a plain DELETE.
		/// </summary>
		public SqlQueryStatement GetSelect() {
			return select;
		}

		public void SetSelect(SqlQueryStatement select) {
			this.select = select;
		}

		public override object Clone() {
			SqlDeleteStatement copy = (SqlDeleteStatement)base.Clone();
			if (select != null) {
				copy.select = (SqlQueryStatement)select.Clone();
			}
			return copy;
		}
	}
}
