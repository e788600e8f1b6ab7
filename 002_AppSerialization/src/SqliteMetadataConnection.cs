/*
 * Keeps the metadata cache in SQLite. ExecuteQuery turns a parsed statement into SQL text through
 * Render, which covers CREATE TABLE, INSERT, and SELECT with a WHERE of equality criteria. Each
 * value is bound by Bind as a numbered parameter on the same command. A SELECT hands back a
 * SqliteResultSet over the open reader, while other statements run and dispose their command.
 * Every command comes from CreateCommand, which opens the connection on demand and attaches the
 * current transaction.
 */
using System;
using System.Data;
using System.Text;
using EvdeFen.Sql;
using Microsoft.Data.Sqlite;

namespace App.Serialization {
	/// <summary>
	/// The metadata cache store in a SQLite database: runs the select, insert and create-table
	/// statements MetadataStorage builds as SQL text, with every value bound as a parameter.
	/// </summary>
	internal sealed class SqliteMetadataConnection : MetadataConnection {
		private readonly SqliteConnection connection;
		/// <summary>
		/// Null outside a transaction, which is what GetAutoCommit reports as autocommit.
		/// </summary>
		private SqliteTransaction transaction;

		public SqliteMetadataConnection(string connectionString) {
			connection = new SqliteConnection(connectionString);
		}

		public void Connect() {
			// Lets CreateCommand and BeginTransaction call Connect freely without reopening an
			// open connection.
			if (connection.State != ConnectionState.Open) {
				connection.Open();
			}
		}

		public bool GetAutoCommit() {
			return transaction == null;
		}

		/// <summary>
		/// Rows for a SELECT; null for the other statements.
		/// </summary>
		public IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parameters, int flags) {
			SqlStatement sql = statement.GetQuery().GetQuery().GetStatement();
			SqliteCommand command = CreateCommand();
			command.CommandText = Render(sql, parameters, command);
			// The command is not disposed on this path because the returned reader must stay
			// readable; closing the result set disposes the reader.
			if (sql is SqlQueryStatement) {
				return new SqliteResultSet(command.ExecuteReader());
			}
			using (command) {
				command.ExecuteNonQuery();
			}
			return null;
		}

		/// <summary>
		/// The columns of a table of the store; none when the table does not exist.
		/// </summary>
		public ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			WrappedList<ColumnInfo> columns = new WrappedList<ColumnInfo>();
			using (SqliteCommand command = CreateCommand()) {
				command.CommandText = "SELECT name FROM pragma_table_info(@table)";
				command.Parameters.AddWithValue("@table", table);
				using (SqliteDataReader reader = command.ExecuteReader()) {
					while (reader.Read()) {
						columns.Add(new ColumnInfo(reader.GetString(0), DataTypeEnum.String, 255));
					}
				}
			}
			return columns.ToTypedArray(typeof(ColumnInfo));
		}

		public void BeginTransaction() {
			Connect();
			// The connection must be open before SQLite can start a transaction, hence Connect
			// first.
			transaction = connection.BeginTransaction();
		}

		public void CommitTransaction() {
			// Needs a prior BeginTransaction, since transaction is null otherwise.
			transaction.Commit();
			transaction = null;
		}

		public void RollbackTransaction() {
			// Without an open transaction this does nothing.
			if (transaction != null) {
				transaction.Rollback();
				transaction = null;
			}
		}

		private SqliteCommand CreateCommand() {
			Connect();
			SqliteCommand command = connection.CreateCommand();
			// Commands on a connection with an open transaction must carry it; outside one this
			// sets null.
			command.Transaction = transaction;
			return command;
		}

		private static string Render(SqlStatement sql, QueryParameterCollection parameters, SqliteCommand command) {
			StringBuilder text = new StringBuilder();
			SqlCollection<SqlColumn> columns = sql.GetColumns();
			string table = Quote(sql.GetTableName());
			if (sql is SqlCreateTableStatement) {
				SqlCollection<SqlColumnDefinition> definitions = ((SqlCreateTableStatement)sql).GetColumnDefinition();
				text.Append("CREATE TABLE ").Append(table).Append(" (");
				for (int i = 0; i < definitions.Size(); i++) {
					SqlColumnDefinition definition = definitions.Get(i);
					// A definition id of type TEXT and size 20 renders as "id" TEXT(20).
					text.Append(i > 0 ? ", " : "").Append(Quote(definition.ColumnName)).Append(' ').Append(definition.DataType).Append('(').Append(definition.ColumnSize).Append(')');
				}
				return text.Append(')').ToString();
			}
			if (sql is SqlInsertStatement) {
				StringBuilder values = new StringBuilder();
				text.Append("INSERT INTO ").Append(table).Append(" (");
				for (int i = 0; i < columns.Size(); i++) {
					SqlGeneralColumn column = (SqlGeneralColumn)columns.Get(i);
					text.Append(i > 0 ? ", " : "").Append(Quote(column.GetColumnName()));
					// Names and markers are built in the same order, so columns a, b give ("a",
					// "b") VALUES (@v0, @v1).
					values.Append(i > 0 ? ", " : "").Append(Bind((SqlValueExpression)column.GetValue(), parameters, command));
				}
				return text.Append(") VALUES (").Append(values).Append(')').ToString();
			}
			// Any statement other than CREATE TABLE or INSERT is rendered as a SELECT of its
			// columns.
			text.Append("SELECT ");
			for (int i = 0; i < columns.Size(); i++) {
				text.Append(i > 0 ? ", " : "").Append(Quote(columns.Get(i).GetColumnName()));
			}
			text.Append(" FROM ").Append(table);
			if (sql.GetCriteria() != null) {
				text.Append(" WHERE ").Append(Render(sql.GetCriteria(), parameters, command));
			}
			return text.ToString();
		}

		/// <summary>
		/// A condition: column = value criteria joined with AND/OR.
		/// </summary>
		private static string Render(SqlConditionNode node, QueryParameterCollection parameters, SqliteCommand command) {
			SqlCondition condition = node as SqlCondition;
			if (condition != null) {
				// Any operator other than And renders as OR; the parentheses keep nested grouping
				// intact.
				string op = condition.GetOperator() == SqlLogicalOperator.And ? " AND " : " OR ";
				return "(" + Render(condition.GetLeft(), parameters, command) + op + Render(condition.GetRight(), parameters, command) + ")";
			}
			SqlCriteria criteria = (SqlCriteria)node;
			// Only equality is rendered; the criteria's own operator is not read.
			return Quote(criteria.GetResolvedLeftName()) + " = " + Bind((SqlValueExpression)criteria.GetRight(), parameters, command);
		}

		/// <summary>
		/// Adds the value of the expression (a named parameter takes its value from the parameters)
		/// to the command as a parameter, and gives the parameter's marker.
		/// </summary>
		private static string Bind(SqlValueExpression expression, QueryParameterCollection parameters, SqliteCommand command) {
			if (parameters != null) {
				expression.Bind(parameters);
			}
			object value = expression.Evaluate().GetOriginalValue();
			// Named from the current count, so markers stay unique across INSERT values and WHERE
			// criteria of one command: @v0, @v1, and so on.
			string marker = "@v" + command.Parameters.Count;
			// A null value is bound as DBNull.Value so that it reaches SQLite as SQL NULL.
			command.Parameters.AddWithValue(marker, value == null ? DBNull.Value : value);
			return marker;
		}

		private static string Quote(string name) {
			// Embedded quotes are doubled, so a"b becomes "a""b".
			return "\"" + name.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// The rows of a SELECT; a NULL value reads as null.
		/// </summary>
		private sealed class SqliteResultSet : IResultSet {
			private readonly SqliteDataReader reader;

			public SqliteResultSet(SqliteDataReader reader) {
				this.reader = reader;
			}

			public bool Next() {
				return reader.Read();
			}

			public object GetValue(int index) {
				return reader.IsDBNull(index) ? null : reader.GetValue(index);
			}

			/// <summary>
			/// The requested type is ignored; values come back as the reader gives them.
			/// </summary>
			public object GetValue(int index, int dataType) {
				return GetValue(index);
			}

			public ColumnInfo[] GetMetadata() {
				ColumnInfo[] columns = new ColumnInfo[reader.FieldCount];
				for (int i = 0; i < columns.Length; i++) {
					columns[i] = new ColumnInfo(reader.GetName(i), DataTypeEnum.String, 255);
				}
				return columns;
			}

			public void Close() {
				reader.Dispose();
			}
		}
	}
}
