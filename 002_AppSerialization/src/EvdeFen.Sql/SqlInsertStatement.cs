using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// INSERT INTO table (columns with their values), or INSERT INTO table SELECT ...
	/// </summary>
	internal class SqlInsertStatement : SqlStatement {
		private SqlQueryStatement select;

		public SqlInsertStatement(Dialect dialect) : base(dialect) {
		}

		internal override StatementType GetStatementType() {
			return StatementType.INSERT;
		}

		/// <summary>
		/// The SELECT whose rows are inserted; null for an INSERT of values.
		/// </summary>
		public SqlQueryStatement GetSelect() {
			return select;
		}

		public void SetSelect(SqlQueryStatement select) {
			this.select = select;
		}

		public override object Clone() {
			SqlInsertStatement copy = (SqlInsertStatement)base.Clone();
			if (select != null) {
				copy.select = (SqlQueryStatement)select.Clone();
			}
			return copy;
		}
	}

	/// <summary>
	/// An upsert: an INSERT that replaces the row when it exists.
	/// </summary>
	internal class SqlXsertStatement : SqlInsertStatement {
		public SqlXsertStatement(Dialect dialect) : base(dialect) {
		}
	}
}
