using System;

namespace EvdeFen.Sql {
	internal enum StatementType {
		SELECT,
		INSERT,
		UPDATE,
		DELETE,
		CREATE,
		DROP,
		CALL
	}

	/// <summary>
	/// The SQL dialect a statement is written in; statements are built with it.
	/// </summary>
	internal class Dialect {
	}

	/// <summary>
	/// The base of every statement kind: its tables, columns, WHERE condition and parameters.
	/// </summary>
	internal abstract class SqlStatement : ICloneable {
		protected Dialect dialect;
		protected SqlCollection<SqlTable> tables = new SqlCollection<SqlTable>();
		protected SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
		protected SqlConditionNode criteria;
		protected SqlCollection<SqlValueExpression> parameterList = new SqlCollection<SqlValueExpression>();

		protected SqlStatement(Dialect dialect) {
			this.dialect = dialect;
		}

		internal abstract StatementType GetStatementType();

		/// <summary>
		/// The first (main) table, or null when the statement has none.
		/// </summary>
		public SqlTable GetTable() {
			return tables.Size() > 0 ? tables.Get(0) : null;
		}

		public void SetTable(SqlTable table) {
			tables = new SqlCollection<SqlTable>();
			tables.Add(table);
		}

		/// <summary>
		/// The tables of the FROM clause (one for the other statement kinds); joined tables hang
		/// off their left table.
		/// </summary>
		public SqlCollection<SqlTable> GetTables() {
			return tables;
		}

		public string GetTableName() {
			SqlTable table = GetTable();
			return table != null ? table.GetName() : null;
		}

		public SqlCollection<SqlColumn> GetColumns() {
			return columns;
		}

		public void SetColumns(SqlCollection<SqlColumn> columns) {
			this.columns = columns;
		}

		public SqlConditionNode GetCriteria() {
			return criteria;
		}

		/// <summary>
		/// The WHERE condition; null for none.
		/// </summary>
		public void SetCriteria(SqlConditionNode criteria) {
			this.criteria = criteria;
		}

		/// <summary>
		/// The argument expressions of a CALL; empty for the other kinds.
		/// </summary>
		public SqlCollection<SqlValueExpression> GetParameterList() {
			return parameterList;
		}

		/// <summary>
		/// The table, joined ones included, whose alias (or, lacking one, name) is the given
		/// name; the main table for no name; null when none matches.
		/// </summary>
		public SqlTable GetResolvedTable(string alias) {
			if (string.IsNullOrEmpty(alias)) {
				return GetTable();
			}
			for (int i = 0; i < tables.Size(); i++) {
				for (SqlTable table = tables.Get(i); table != null; table = table.GetJoin() != null ? table.GetJoin().GetTable() : null) {
					string known = table.GetAlias() != null ? table.GetAlias() : table.GetName();
					if (string.Equals(known, alias, StringComparison.OrdinalIgnoreCase)) {
						return table;
					}
				}
			}
			return null;
		}

		public bool IsJoinQuery() {
			for (int i = 0; i < tables.Size(); i++) {
				if (tables.Get(i).GetJoin() != null) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Visits the statement, each table (joined ones after their left table), each column,
		/// each node of the WHERE condition and of the join conditions.
		/// </summary>
		public virtual void Accept(ISqlQueryVisitor visitor) {
			visitor.Visit(this);
			for (int i = 0; i < tables.Size(); i++) {
				for (SqlTable table = tables.Get(i); table != null; table = table.GetJoin() != null ? table.GetJoin().GetTable() : null) {
					visitor.Visit(table);
				}
			}
			for (int i = 0; i < columns.Size(); i++) {
				visitor.Visit(columns.Get(i));
			}
			if (criteria != null) {
				criteria.Accept(visitor);
			}
			for (int i = 0; i < tables.Size(); i++) {
				for (SqlJoin join = tables.Get(i).GetJoin(); join != null; join = join.GetTable().GetJoin()) {
					if (join.GetCondition() != null) {
						join.GetCondition().Accept(visitor);
					}
				}
			}
		}

		/// <summary>
		/// A deep copy: changing the copy leaves this statement as it is.
		/// </summary>
		public virtual object Clone() {
			SqlStatement copy = (SqlStatement)MemberwiseClone();
			copy.tables = tables.CloneItems();
			copy.columns = columns.CloneItems();
			copy.parameterList = parameterList.CloneItems();
			if (criteria != null) {
				copy.criteria = (SqlConditionNode)criteria.Clone();
			}
			return copy;
		}
	}
}
