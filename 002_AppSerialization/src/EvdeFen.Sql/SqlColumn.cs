using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// Metadata attached to a column by a visitor.
	/// </summary>
	internal interface ISqlColumnMeta {
	}

	internal sealed class SqlColumnMeta : ISqlColumnMeta {
		private readonly ColumnInfo info;

		public SqlColumnMeta(ColumnInfo info) {
			this.info = info;
		}
	}

	/// <summary>
	/// A column of a statement: its name, its alias and the table it is qualified with.
	/// </summary>
	internal abstract class SqlColumn : SqlExpression {
		protected string name;
		protected string alias;
		protected SqlTable table;
		private ISqlColumnMeta metadata;

		protected SqlColumn(string name, string alias) {
			this.name = name;
			this.alias = alias;
		}

		public string GetColumnName() {
			return name;
		}

		public string GetAlias() {
			return alias;
		}

		public void SetAlias(string alias) {
			this.alias = alias;
		}

		public bool HasAlias() {
			return !string.IsNullOrEmpty(alias);
		}

		public SqlTable GetTable() {
			return table;
		}

		public void SetTable(SqlTable table) {
			this.table = table;
		}

		public ISqlColumnMeta GetMetadata() {
			return metadata;
		}

		public void SetMetadata(ISqlColumnMeta metadata) {
			this.metadata = metadata;
		}

		/// <summary>
		/// A column's value comes from a row, which formula evaluation supplies.
		/// </summary>
		public override SqlValue Evaluate() {
			throw new NotImplementedException("issue 11: evaluating a column over a row");
		}

		public override object Clone() {
			SqlColumn copy = (SqlColumn)base.Clone();
			if (table != null) {
				copy.table = (SqlTable)table.Clone();
			}
			return copy;
		}
	}

	/// <summary>
	/// '*': every column of the table.
	/// </summary>
	internal sealed class SqlWildcardColumn : SqlColumn {
		public SqlWildcardColumn() : base("*", null) {
		}
	}

	/// <summary>
	/// A named column; in INSERT and UPDATE it carries the value given to it.
	/// </summary>
	internal sealed class SqlGeneralColumn : SqlColumn {
		private SqlExpression value;

		public SqlGeneralColumn(string name) : base(name, null) {
		}

		public SqlGeneralColumn(string name, SqlExpression value) : base(name, null) {
			this.value = value;
		}

		public SqlExpression GetValue() {
			return value;
		}

		public override SqlValue Evaluate() {
			if (value != null) {
				return value.Evaluate();
			}
			return base.Evaluate();
		}

		public override object Clone() {
			SqlGeneralColumn copy = (SqlGeneralColumn)base.Clone();
			if (value != null) {
				copy.value = (SqlExpression)value.Clone();
			}
			return copy;
		}
	}

	/// <summary>
	/// A function call such as COUNT(*); also the function of a table-valued function table.
	/// </summary>
	internal sealed class SqlFormulaColumn : SqlColumn {
		private SqlCollection<SqlExpression> parameters;

		public SqlFormulaColumn(string name, string alias, SqlCollection<SqlExpression> parameters) : base(name, alias) {
			this.parameters = parameters != null ? parameters : new SqlCollection<SqlExpression>();
		}

		public SqlCollection<SqlExpression> GetParameters() {
			return parameters;
		}

		public override SqlValue Evaluate() {
			throw new NotImplementedException("issue 11: evaluating the function " + name);
		}

		public override object Clone() {
			SqlFormulaColumn copy = (SqlFormulaColumn)base.Clone();
			copy.parameters = parameters.CloneItems();
			return copy;
		}
	}

	/// <summary>
	/// A constant in the select list, such as 'a' or 12.
	/// </summary>
	internal sealed class SqlConstantColumn : SqlColumn {
		private readonly SqlValue value;

		public SqlConstantColumn(string name, string alias, SqlValue value) : base(name, alias) {
			this.value = value;
		}

		public override SqlValue Evaluate() {
			return value;
		}
	}

	/// <summary>
	/// An operation between two expressions, such as 1 + 1.
	/// </summary>
	internal sealed class SqlOperationColumn : SqlColumn {
		private SqlExpression left;
		private readonly string operation;
		private SqlExpression right;

		public SqlOperationColumn(string name, string alias, SqlExpression left, string operation, SqlExpression right) : base(name, alias) {
			this.left = left;
			this.operation = operation;
			this.right = right;
		}

		public SqlExpression GetLeft() {
			return left;
		}

		public string GetOperation() {
			return operation;
		}

		public SqlExpression GetRight() {
			return right;
		}

		public override SqlValue Evaluate() {
			throw new NotImplementedException("issue 11: evaluating the operation " + operation);
		}

		public override object Clone() {
			SqlOperationColumn copy = (SqlOperationColumn)base.Clone();
			copy.left = (SqlExpression)left.Clone();
			copy.right = (SqlExpression)right.Clone();
			return copy;
		}
	}
}
