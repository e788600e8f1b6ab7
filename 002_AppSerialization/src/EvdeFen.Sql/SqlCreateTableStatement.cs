using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// CREATE TABLE table (column definitions).
	/// </summary>
	internal class SqlCreateTableStatement : SqlStatement {
		private SqlCollection<SqlColumnDefinition> definitions = new SqlCollection<SqlColumnDefinition>();

		public SqlCreateTableStatement(Dialect dialect) : base(dialect) {
		}

		internal override StatementType GetStatementType() {
			return StatementType.CREATE;
		}

		public SqlCollection<SqlColumnDefinition> GetColumnDefinition() {
			return definitions;
		}

		public void SetColumnDefinition(SqlCollection<SqlColumnDefinition> definitions) {
			this.definitions = definitions;
		}

		public override object Clone() {
			SqlCreateTableStatement copy = (SqlCreateTableStatement)base.Clone();
			copy.definitions = definitions.CloneItems();
			return copy;
		}
	}

	/// <summary>
	/// One column of a CREATE TABLE: its name, SQL type name and size (as text).
	/// </summary>
	internal sealed class SqlColumnDefinition : ICloneable {
		public string ColumnName;
		public string DataType;
		public string ColumnSize;

		public SqlColumnDefinition() {
		}

		public object Clone() {
			return MemberwiseClone();
		}
	}

	/// <summary>
	/// DROP TABLE table.
	/// </summary>
	internal class SqlDropStatement : SqlStatement {
		public SqlDropStatement(Dialect dialect) : base(dialect) {
		}

		internal override StatementType GetStatementType() {
			return StatementType.DROP;
		}
	}
}
