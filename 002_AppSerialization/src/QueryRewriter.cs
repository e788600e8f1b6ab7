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
		public static SqlParser M(SqlParser parser, StatementBase statement) {
			SqlParser copy = (SqlParser)parser.Clone();
			SqlQueryStatement select = copy.GetSelect();
			ColumnTable tableColumns = statement.q.Get(select.GetTable().GetValidName().ToLower());
			if (tableColumns == null) {
				return copy;
			}
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			foreach (SqlColumn column in select.GetColumns()) {
				if (column is SqlWildcardColumn) {
					foreach (ColumnInfo info in tableColumns.J()) {
						columns.Add(new SqlGeneralColumn(info.GetColumnName()));
					}
				}
				else {
					columns.Add(column);
				}
			}
			select.SetColumns(columns);
			return copy;
		}
	}
}
