using System;
using System.Data;
using System.Globalization;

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
		private SqlValue rowValue;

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

		public ISqlColumnMeta GetMetadata() {
			return metadata;
		}

		public void SetMetadata(ISqlColumnMeta metadata) {
			this.metadata = metadata;
		}

		/// <summary>
		/// Gives the column its value in the row being evaluated.
		/// </summary>
		public void SetRowValue(SqlValue value) {
			rowValue = value;
		}

		/// <summary>
		/// A column's value comes from a row, which the select being run supplies (SetRowValue).
		/// </summary>
		public override SqlValue Evaluate() {
			if (rowValue == null) {
				throw new EvaluateException("The column " + name + " has no value outside a row.");
			}
			return rowValue;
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

		/// <summary>
		/// The function over the one row it is evaluated on: COUNT gives 1 (0 for a NULL argument),
		/// SUM, MIN, MAX and AVG give their argument. Other functions (DOCUMENT) run in the source only.
		/// </summary>
		public override SqlValue Evaluate() {
			switch (name.ToUpperInvariant()) {
				case "COUNT":
				case "COUNT_DISTINCT":
					SqlExpression argument = parameters.Size() > 0 ? parameters.Get(0) : null;
					bool counted = argument == null || argument is SqlWildcardColumn || argument.Evaluate().GetValueType() != SqlValueType.NULL;
					return new SqlValue(SqlValueType.NUMBER, counted ? 1 : 0);
				case "SUM":
				case "MIN":
				case "MAX":
				case "AVG":
					return parameters.Get(0).Evaluate();
			}
			throw new EvaluateException("The function " + name + " cannot be evaluated here.");
		}

		/// <summary>
		/// The type code of the function's result, given its first argument's type code.
		/// </summary>
		public int GetResultType(int argumentType) {
			switch (name.ToUpperInvariant()) {
				case "COUNT":
				case "COUNT_DISTINCT":
					return (int)DbType.Int32;
				case "SUM":
				case "MIN":
				case "MAX":
				case "AVG":
					return argumentType;
			}
			return (int)DbType.String;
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

		public SqlExpression GetRight() {
			return right;
		}

		/// <summary>
		/// left operation right: + - * / % over numbers, in the type GetResultType gives (integer
		/// division for integers); text joined by || or by + when an operand is text. A NULL operand
		/// gives NULL.
		/// </summary>
		public override SqlValue Evaluate() {
			SqlValue l = left.Evaluate();
			SqlValue r = right.Evaluate();
			if (l.GetValueType() == SqlValueType.NULL || r.GetValueType() == SqlValueType.NULL) {
				return new SqlValue(SqlValueType.NULL, null);
			}
			int type = GetResultType(l.GetDataType(), r.GetDataType());
			if (type == (int)DbType.String) {
				return new SqlValue(SqlValueType.STRING, l.GetValueAsString("") + r.GetValueAsString(""));
			}
			if (type == (int)DbType.Double) {
				double a = Convert.ToDouble(l.GetNumber(), CultureInfo.InvariantCulture);
				double b = Convert.ToDouble(r.GetNumber(), CultureInfo.InvariantCulture);
				switch (operation) {
					case "+": return new SqlValue(SqlValueType.NUMBER, a + b);
					case "-": return new SqlValue(SqlValueType.NUMBER, a - b);
					case "*": return new SqlValue(SqlValueType.NUMBER, a * b);
					case "/": return new SqlValue(SqlValueType.NUMBER, a / b);
					case "%": return new SqlValue(SqlValueType.NUMBER, a % b);
				}
				throw new EvaluateException("Unknown operator " + operation + ".");
			}
			decimal x = Convert.ToDecimal(l.GetNumber(), CultureInfo.InvariantCulture);
			decimal y = Convert.ToDecimal(r.GetNumber(), CultureInfo.InvariantCulture);
			decimal result;
			switch (operation) {
				case "+": result = x + y; break;
				case "-": result = x - y; break;
				case "*": result = x * y; break;
				case "/": result = type == (int)DbType.Decimal ? x / y : decimal.Truncate(x / y); break;
				case "%": result = x % y; break;
				default: throw new EvaluateException("Unknown operator " + operation + ".");
			}
			if (type == (int)DbType.Int32) {
				return new SqlValue(SqlValueType.NUMBER, decimal.ToInt32(result));
			}
			if (type == (int)DbType.Int64) {
				return new SqlValue(SqlValueType.NUMBER, decimal.ToInt64(result));
			}
			return new SqlValue(SqlValueType.NUMBER, result);
		}

		/// <summary>
		/// The type code of the result over operands of these type codes: String for || and for +
		/// with a text operand; otherwise the widest of Int32, Int64, Decimal and Double the operands
		/// take (text reads as Decimal); a NULL operand (Object) takes the other's type.
		/// </summary>
		public int GetResultType(int leftType, int rightType) {
			if (operation == "||" || (operation == "+" && (leftType == (int)DbType.String || rightType == (int)DbType.String))) {
				return (int)DbType.String;
			}
			int l = NumberRank(leftType);
			int r = NumberRank(rightType);
			return NumberTypes[Math.Max(l, r) + 1];
		}

		/// <summary>
		/// Object (NULL) first, then the number types from the narrowest.
		/// </summary>
		private static readonly int[] NumberTypes = new int[] { (int)DbType.Object, (int)DbType.Int32, (int)DbType.Int64, (int)DbType.Decimal, (int)DbType.Double };

		private static int NumberRank(int type) {
			switch ((DbType)type) {
				case DbType.Object: return -1;
				case DbType.Int64:
				case DbType.UInt32:
				case DbType.UInt64: return 1;
				case DbType.Decimal:
				case DbType.Currency:
				case DbType.VarNumeric:
				case DbType.String: return 2;
				case DbType.Single:
				case DbType.Double: return 3;
				default: return 0;
			}
		}

		public override object Clone() {
			SqlOperationColumn copy = (SqlOperationColumn)base.Clone();
			copy.left = (SqlExpression)left.Clone();
			copy.right = (SqlExpression)right.Clone();
			return copy;
		}
	}
}
