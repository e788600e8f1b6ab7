using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Base of the statements that run a parsed statement themselves (DUAL, a procedure queried as
	/// a table): the parsed statement, its main table, the connection, the parameters, the
	/// behaviour flags and row limit, and the data statement last run. A subclass runs the
	/// statement in ExecuteStatement; the other hooks are optional.
	/// </summary>
	internal abstract class StatementBase {
		protected internal SqlParser parser;
		protected internal SqlTable table;
		protected internal ConnectionAdapter connection;
		protected internal QueryParameterCollection parameters;
		protected internal IDataStatement dataStatement;
		protected internal int behavior;
		protected internal int commandType;
		protected internal int maxRows;
		/// <summary>
		/// The column metadata of the tables the statement reads, keyed by lower-cased table name.
		/// </summary>
		protected internal NameTableMap<string, ColumnTable> tableColumns;

		protected StatementBase() {
		}

		public int GetCommandType() {
			return commandType;
		}

		public int GetMaxRows() {
			return maxRows;
		}

		public virtual IDataStatement GetStatement() {
			return dataStatement;
		}

		protected internal virtual void ResetState() {
		}

		protected internal virtual IResultSet PassThroughResult(IResultSet result) {
			return result;
		}

		protected internal virtual void Prepare() {
		}

		protected internal abstract IResultSet ExecuteStatement();

		/// <summary>
		/// Runs a parsed statement on a connection: takes the statement, its parameters and the
		/// behaviour flags, then Prepare, then ExecuteStatement, its result passed through
		/// PassThroughResult.
		/// </summary>
		public IResultSet Execute(ConnectionAdapter connection, SqlParser statement, QueryParameterCollection parameters, int behavior) {
			this.connection = connection;
			this.parameters = parameters;
			this.behavior = behavior;
			SetParsedStatement(statement);
			Prepare();
			return PassThroughResult(ExecuteStatement());
		}

		/// <summary>
		/// Takes the parsed statement and resolves its main table (the table of its select; none
		/// for a statement without a select).
		/// </summary>
		protected internal void SetParsedStatement(SqlParser statement) {
			parser = statement;
			SqlQueryStatement select = statement.GetSelect();
			table = select == null ? null : select.GetTable();
		}

		/// <summary>
		/// The main table of the statement.
		/// </summary>
		protected internal SqlTable GetTable() {
			return table;
		}

		/// <summary>
		/// Replaces the parsed statement (e.g. by its rewritten form).
		/// </summary>
		protected internal void ReplaceParsedStatement(SqlParser statement) {
			parser = statement;
		}
	}
}
