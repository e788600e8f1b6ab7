using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// A table of a statement: [catalog.][schema.]name [alias], a following join, or a
	/// table-valued function.
	/// </summary>
	internal sealed class SqlTable : ICloneable {
		private readonly string catalog;
		private readonly string schema;
		private readonly string name;
		private string alias;
		private SqlJoin join;
		private SqlFormulaColumn function;

		public SqlTable(string name) : this(null, null, name) {
		}

		public SqlTable(string catalog, string schema, string name) {
			this.catalog = catalog;
			this.schema = schema;
			this.name = name;
		}

		/// <summary>
		/// A table-valued function in FROM, named after the function.
		/// </summary>
		public SqlTable(string catalog, string schema, SqlFormulaColumn function) : this(catalog, schema, function.GetColumnName()) {
			this.function = function;
		}

		public string GetName() {
			return name;
		}

		public string GetSchema() {
			return schema;
		}

		public string GetCatalog() {
			return catalog;
		}

		public string GetAlias() {
			return alias;
		}

		public void SetAlias(string alias) {
			this.alias = alias;
		}

		/// <summary>
		/// The name the table is known by in the source (its name, not its alias).
		/// </summary>
		public string GetValidName() {
			return name;
		}

		public SqlJoin GetJoin() {
			return join;
		}

		public void SetJoin(SqlJoin join) {
			this.join = join;
		}

		public bool IsFunctionValueTable() {
			return function != null;
		}

		public SqlFormulaColumn GetTableValueFunction() {
			return function;
		}

		public object Clone() {
			SqlTable copy = (SqlTable)MemberwiseClone();
			if (join != null) {
				copy.join = (SqlJoin)join.Clone();
			}
			if (function != null) {
				copy.function = (SqlFormulaColumn)function.Clone();
			}
			return copy;
		}
	}

	/// <summary>
	/// The join of a table to the next one: JOIN table ON condition.
	/// </summary>
	internal sealed class SqlJoin : ICloneable {
		private SqlTable table;
		private SqlConditionNode condition;

		public SqlJoin(SqlTable table, SqlConditionNode condition) {
			this.table = table;
			this.condition = condition;
		}

		public SqlTable GetTable() {
			return table;
		}

		internal void SetTable(SqlTable table) {
			this.table = table;
		}

		public SqlConditionNode GetCondition() {
			return condition;
		}

		public object Clone() {
			SqlJoin copy = (SqlJoin)MemberwiseClone();
			copy.table = (SqlTable)table.Clone();
			if (condition != null) {
				copy.condition = (SqlConditionNode)condition.Clone();
			}
			return copy;
		}
	}
}
