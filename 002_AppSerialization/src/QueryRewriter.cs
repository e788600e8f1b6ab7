using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Rewrites a parsed statement for the statement that runs it.
	/// </summary>
	internal static class QueryRewriter {
		/// <summary>
		/// A copy of the parsed statement (running it leaves the caller's statement as it is) in which
		/// a '*' column stands for the columns the statement's table map holds for its main table.
		/// </summary>
		public static SqlParser Rewrite(SqlParser parser, StatementBase statement) {
			SqlParser copy = (SqlParser)parser.Clone();
			SqlQueryStatement select = copy.GetSelect();
			ColumnTable tableColumns = statement.tableColumns.Get(select.GetTable().GetValidName().ToLower());
			if (tableColumns == null) {
				return copy;
			}
			select.SetColumns(ExpandWildcard(select.GetColumns(), tableColumns.GetColumns()));
			return copy;
		}

		/// <summary>
		/// The select columns with each '*' replaced by the table's columns.
		/// </summary>
		public static SqlCollection<SqlColumn> ExpandWildcard(SqlCollection<SqlColumn> selectColumns, ColumnInfo[] tableColumns) {
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			foreach (SqlColumn column in selectColumns) {
				if (column is SqlWildcardColumn) {
					foreach (ColumnInfo info in tableColumns) {
						columns.Add(new SqlGeneralColumn(info.GetColumnName()));
					}
				}
				else {
					columns.Add(column);
				}
			}
			return columns;
		}
	}
}
