using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A command built from a parsed statement by one of the command factories. Despite its name it
	/// is an abstract class: subclasses call its constructor and override Execute.
	/// </summary>
	internal abstract class IDataCommand {
		private readonly IDataConnection connection;
		private readonly DataContext context;
		private readonly SqlStatement statement;
		private readonly QueryParameterCollection parameters;
		protected internal IDataCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) {
			this.connection = connection;
			this.context = context;
			// The command works on its own copy: binding the parameters and expanding * leave
			// the caller's statement as it is.
			this.statement = statement == null ? null : (SqlStatement)statement.Clone();
			this.parameters = parameters;
			statement = this.statement;
			if (statement != null && parameters != null) {
				Bind(statement.GetCriteria(), parameters);
				for (int i = 0; i < statement.GetParameterList().Size(); i++) {
					statement.GetParameterList().Get(i).Bind(parameters);
				}
			}
		}
		/// <summary>
		/// Gives the '?' and named parameters of a condition (the right sides of its criteria,
		/// IN lists included) their values from the parameters.
		/// </summary>
		internal static void Bind(SqlConditionNode node, QueryParameterCollection parameters) {
			SqlCondition condition = node as SqlCondition;
			if (condition != null) {
				Bind(condition.GetLeft(), parameters);
				Bind(condition.GetRight(), parameters);
				return;
			}
			SqlCriteria criteria = node as SqlCriteria;
			SqlExpression right = criteria == null ? null : criteria.GetRight();
			if (right is SqlValueExpression) {
				((SqlValueExpression)right).Bind(parameters);
			} else if (right is SqlListExpression) {
				SqlCollection<SqlExpression> items = ((SqlListExpression)right).GetItems();
				for (int i = 0; i < items.Size(); i++) {
					if (items.Get(i) is SqlValueExpression) {
						((SqlValueExpression)items.Get(i)).Bind(parameters);
					}
				}
			}
		}
		protected internal IDataConnection Connection {
			get { return connection; }
		}
		protected internal DataContext Context {
			get { return context; }
		}
		protected internal SqlStatement Statement {
			get { return statement; }
		}
		protected internal QueryParameterCollection Parameters {
			get { return parameters; }
		}
		protected internal ProviderSettings Options {
			get { return context.GetOptions(); }
		}
		/// <summary>
		/// The database the statement's table names; a statement without a table (a CALL) uses
		/// the connection's default database.
		/// </summary>
		protected internal string DatabaseName {
			get {
				if (statement != null && statement.GetTable() != null) {
					return QueryHelpers.ResolveSchema(statement.GetTable(), Options);
				}
				return Options.DefaultDatabase;
			}
		}
		protected internal IQueryBuilder QueryBuilder { get; set; }
		protected internal QueryRequest Request { get; set; }
		protected internal DataTypeMapper ColumnProvider { get; set; }
		protected internal abstract IResultSet Execute();
	}

	/// <summary>
	/// The command factories: each turns its statement into a command, or null when it matches no
	/// branch.
	/// </summary>
	internal interface QueryCommandBase {
		IDataCommand CreateCommand();
	}
}
