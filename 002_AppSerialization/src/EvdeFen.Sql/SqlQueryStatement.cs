using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// A query: SELECT [DISTINCT] columns FROM tables [WHERE criteria] [GROUP BY columns].
	/// </summary>
	internal abstract class SqlQueryStatement : SqlStatement {
		private bool distinct;
		private SqlCollection<SqlColumn> groupBy = new SqlCollection<SqlColumn>();

		protected SqlQueryStatement(Dialect dialect) : base(dialect) {
		}

		internal override StatementType GetStatementType() {
			return StatementType.SELECT;
		}

		public bool IsDistinct() {
			return distinct;
		}

		public void SetDistinct(bool distinct) {
			this.distinct = distinct;
		}

		public SqlCollection<SqlColumn> GetGroupBy() {
			return groupBy;
		}

		public override object Clone() {
			SqlQueryStatement copy = (SqlQueryStatement)base.Clone();
			copy.groupBy = groupBy.CloneItems();
			return copy;
		}
	}

	internal class SqlSelectStatement : SqlQueryStatement {
		public SqlSelectStatement(Dialect dialect) : base(dialect) {
		}
	}
}
