using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Turns a select column into the formula that types it: a FormulaDefinition for a function
	/// column, an OperationFormula for an operation column; null for any other column.
	/// </summary>
	internal sealed class ColumnFormulaBuilder {
		public object Build(SqlColumn column) {
			if (column is SqlFormulaColumn) {
				return new FormulaDefinition((SqlFormulaColumn)column);
			}
			if (column is SqlOperationColumn) {
				return new OperationFormula((SqlOperationColumn)column);
			}
			return null;
		}
	}

	/// <summary>
	/// The formula of an operation column (operands joined by an operator).
	/// </summary>
	internal sealed class OperationFormula {
		private readonly SqlOperationColumn column;

		public OperationFormula(SqlOperationColumn column) {
			this.column = column;
		}

		public ResultDataType GetResultDataType(FormulaEvaluationContext context) {
			throw new NotImplementedException("issue 11: result type of an operation column");
		}
	}

	/// <summary>
	/// The formula of a function column (a function over argument expressions).
	/// </summary>
	internal sealed class FormulaDefinition {
		private readonly SqlFormulaColumn column;

		public FormulaDefinition(SqlFormulaColumn column) {
			this.column = column;
		}

		public ResultDataType GetResultDataType(FormulaEvaluationContext context) {
			throw new NotImplementedException("issue 11: result type of a function column");
		}
	}
}
