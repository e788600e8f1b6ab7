using System;

namespace EvdeFen.Sql {
	internal enum ComparisonType {
		EQUAL,
		LIKE,
		BIGGER,
		BIGGER_EQUAL,
		SMALLER,
		SMALLER_EQUAL,
		NOT_EQUAL,
		/// <summary>left IN (list): the right side is a SqlListExpression.</summary>
		IN,
		/// <summary>left IS NULL: the right side is null.</summary>
		IS_NULL
	}

	internal enum SqlLogicalOperator {
		And,
		Or
	}

	/// <summary>
	/// A node of a WHERE or ON condition: a criterion (leaf) or an AND/OR of two nodes.
	/// </summary>
	internal abstract class SqlConditionNode : ICloneable {
		/// <summary>
		/// Visits this node, then its child nodes.
		/// </summary>
		public virtual void Accept(ISqlQueryVisitor visitor) {
			visitor.Visit(this);
		}

		public virtual object Clone() {
			return MemberwiseClone();
		}
	}

	/// <summary>
	/// left operator right, such as _id = ?.
	/// </summary>
	internal sealed class SqlCriteria : SqlConditionNode {
		private SqlExpression left;
		private readonly ComparisonType op;
		private SqlExpression right;

		public SqlCriteria(SqlExpression left, ComparisonType op, SqlExpression right) {
			this.left = left;
			this.op = op;
			this.right = right;
		}

		public SqlExpression GetLeft() {
			return left;
		}

		public ComparisonType GetOperator() {
			return op;
		}

		public SqlExpression GetRight() {
			return right;
		}

		/// <summary>
		/// The column name on the left, without its table; null when the left side is no column.
		/// </summary>
		public string GetResolvedLeftName() {
			SqlColumn column = left as SqlColumn;
			return column != null ? column.GetColumnName() : null;
		}

		public override object Clone() {
			SqlCriteria copy = (SqlCriteria)base.Clone();
			copy.left = (SqlExpression)left.Clone();
			copy.right = right == null ? null : (SqlExpression)right.Clone();
			return copy;
		}
	}

	/// <summary>
	/// The value list of an IN criterion.
	/// </summary>
	internal sealed class SqlListExpression : SqlExpression {
		private SqlCollection<SqlExpression> items;

		public SqlListExpression(SqlCollection<SqlExpression> items) {
			this.items = items;
		}

		public SqlCollection<SqlExpression> GetItems() {
			return items;
		}

		public override SqlValue Evaluate() {
			throw new System.Data.EvaluateException("A value list has no single value.");
		}

		public override object Clone() {
			SqlListExpression copy = (SqlListExpression)base.Clone();
			copy.items = items.CloneItems();
			return copy;
		}
	}

	/// <summary>
	/// left AND right, or left OR right.
	/// </summary>
	internal sealed class SqlCondition : SqlConditionNode {
		private SqlConditionNode left;
		private readonly SqlLogicalOperator op;
		private SqlConditionNode right;

		public SqlCondition(SqlConditionNode left, SqlLogicalOperator op, SqlConditionNode right) {
			this.left = left;
			this.op = op;
			this.right = right;
		}

		public SqlConditionNode GetLeft() {
			return left;
		}

		public SqlLogicalOperator GetOperator() {
			return op;
		}

		public SqlConditionNode GetRight() {
			return right;
		}

		public override void Accept(ISqlQueryVisitor visitor) {
			base.Accept(visitor);
			left.Accept(visitor);
			right.Accept(visitor);
		}

		public override object Clone() {
			SqlCondition copy = (SqlCondition)base.Clone();
			copy.left = (SqlConditionNode)left.Clone();
			copy.right = (SqlConditionNode)right.Clone();
			return copy;
		}
	}
}
