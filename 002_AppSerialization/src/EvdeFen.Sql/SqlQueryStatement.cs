using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// A query: SELECT [DISTINCT] columns FROM tables [WHERE criteria] [GROUP BY columns].
	/// </summary>
	internal abstract class SqlQueryStatement : SqlStatement {
		private bool distinct;
		private SqlCollection<SqlColumn> groupBy = new SqlCollection<SqlColumn>();
		private SqlCollection<SqlOrderSpec> orderBy = new SqlCollection<SqlOrderSpec>();
		private int limit = -1;
		private int offset;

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

		/// <summary>
		/// The ORDER BY columns, in order.
		/// </summary>
		public SqlCollection<SqlOrderSpec> GetOrderBy() {
			return orderBy;
		}

		/// <summary>
		/// The row limit (LIMIT / TOP); -1 for none.
		/// </summary>
		public int GetLimit() {
			return limit;
		}

		public void SetLimit(int limit) {
			this.limit = limit;
		}

		/// <summary>
		/// The rows skipped before the first one returned (a page's offset); 0 for none.
		/// </summary>
		public int GetOffset() {
			return offset;
		}

		public void SetOffset(int offset) {
			this.offset = offset;
		}

		public override object Clone() {
			SqlQueryStatement copy = (SqlQueryStatement)base.Clone();
			copy.groupBy = groupBy.CloneItems();
			copy.orderBy = orderBy.CloneItems();
			return copy;
		}
	}

	/// <summary>
	/// A column of ORDER BY and its direction.
	/// </summary>
	internal sealed class SqlOrderSpec : ICloneable {
		private SqlColumn column;
		private readonly bool descending;

		public SqlOrderSpec(SqlColumn column, bool descending) {
			this.column = column;
			this.descending = descending;
		}

		public SqlColumn GetColumn() {
			return column;
		}

		public bool IsDescending() {
			return descending;
		}

		public object Clone() {
			SqlOrderSpec copy = (SqlOrderSpec)MemberwiseClone();
			copy.column = (SqlColumn)column.Clone();
			return copy;
		}
	}

	internal class SqlSelectStatement : SqlQueryStatement {
		public SqlSelectStatement(Dialect dialect) : base(dialect) {
		}
	}
}
