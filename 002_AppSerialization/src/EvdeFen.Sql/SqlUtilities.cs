using System;
using System.Collections.Generic;
using System.Data;

namespace EvdeFen.Sql {
	internal static class SqlUtilities {
		/// <summary>
		/// Joins the conditions left to right with the operator: a, b, c give (a op b) op c. One
		/// condition is returned as it is; none gives null.
		/// </summary>
		public static SqlConditionNode JoinConditions(IList<SqlConditionNode> conditions, SqlLogicalOperator op) {
			SqlConditionNode result = null;
			foreach (SqlConditionNode condition in conditions) {
				result = result == null ? condition : new SqlCondition(result, op, condition);
			}
			return result;
		}

		/// <summary>
		/// The SQL type name for a data type code (the System.Data.DbType numbering).
		/// </summary>
		public static string GetSqlType(int dataType) {
			switch ((DbType)dataType) {
				case DbType.Boolean:
					return "BIT";
				case DbType.Int16:
				case DbType.Int32:
					return "INTEGER";
				case DbType.Int64:
					return "BIGINT";
				case DbType.Double:
					return "DOUBLE";
				case DbType.Decimal:
					return "DECIMAL";
				case DbType.DateTime:
					return "TIMESTAMP";
				case DbType.Binary:
					return "VARBINARY";
				default:
					return "VARCHAR";
			}
		}
	}
}
