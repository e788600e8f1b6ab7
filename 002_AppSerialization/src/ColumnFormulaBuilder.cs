using System;
using System.Data;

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

		/// <summary>
		/// The type code of an expression: an operation or a function by its formula, a value or a
		/// constant by its value, a column by the context's metadata (String when it has none).
		/// </summary>
		internal static int GetDataType(SqlExpression expression, FormulaEvaluationContext context) {
			if (expression is SqlOperationColumn) {
				return new OperationFormula((SqlOperationColumn)expression).GetResultDataType(context).DataType;
			}
			if (expression is SqlFormulaColumn) {
				return new FormulaDefinition((SqlFormulaColumn)expression).GetResultDataType(context).DataType;
			}
			if (expression is SqlConstantColumn || expression is SqlValueExpression) {
				return expression.Evaluate().GetDataType();
			}
			ColumnInfo info = context.GetMetadata((SqlColumn)expression);
			return info == null ? (int)DbType.String : info.GetDataType();
		}

		/// <summary>
		/// A result type with the default size, precision and scale of its type code.
		/// </summary>
		internal static ResultDataType CreateResultType(int dataType) {
			ResultDataType result = new ResultDataType();
			result.DataType = dataType;
			result.ColumnSize = TypeSizeMapper.GetDefaultSize(dataType);
			result.Precision = TypeSizeMapper.GetDefaultPrecision(dataType, result.ColumnSize);
			result.Scale = TypeSizeMapper.GetDefaultScale(dataType);
			return result;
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
			int left = ColumnFormulaBuilder.GetDataType(column.GetLeft(), context);
			int right = ColumnFormulaBuilder.GetDataType(column.GetRight(), context);
			return ColumnFormulaBuilder.CreateResultType(column.GetResultType(left, right));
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
			SqlCollection<SqlExpression> arguments = column.GetParameters();
			// A wildcard argument (COUNT(*)) has no type of its own.
			bool typed = arguments.Size() > 0 && !(arguments.Get(0) is SqlWildcardColumn);
			int argumentType = typed ? ColumnFormulaBuilder.GetDataType(arguments.Get(0), context) : (int)DbType.Object;
			return ColumnFormulaBuilder.CreateResultType(column.GetResultType(argumentType));
		}
	}
}
