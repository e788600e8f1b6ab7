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
			this.statement = statement;
			this.parameters = parameters;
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
