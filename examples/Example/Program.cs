/*
 * Runs an end-to-end demo through ConnectionAdapter. It drops the people collection if GetTables
 * finds it, creates the collection again and inserts two documents using both positional and named
 * parameters. It then reads back the documents above a parameterized age and prints the
 * collection's columns. Statements are built as SQL object trees, not parsed from text. The
 * finally block closes the connection on every path, and any exception makes the exit code 1.
 */
using System;
using App.Serialization;
using EvdeFen.Sql;

namespace Example {
	/// <summary>
	/// Opens a connection on a document server, creates a collection, inserts two documents with parameters,
	/// selects them back with a WHERE, lists the collection's columns and prints what came back.
	/// Usage: Example "Server=127.0.0.1;Port=27017;Database=demo"
	/// </summary>
	public static class Program {
		public static int Main(string[] args) {
			string connectionString = args.Length > 0 ? args[0] : "Server=127.0.0.1;Port=27017;Database=demo";
			ConnectionAdapter connection = new ConnectionAdapter(connectionString);
			try {
				connection.Open();
				string database = connection.GetConnectionProperty("Database");

				// Dropping the collection first lets a later run create it again.
				if (connection.GetTables(null, database, "people").Length > 0) {
					SqlDropStatement drop = new SqlDropStatement(null);
					drop.SetTable(new SqlTable("people"));
					connection.ExecuteQuery(drop, null);
				}
				SqlCreateTableStatement create = new SqlCreateTableStatement(null);
				create.SetTable(new SqlTable("people"));
				connection.ExecuteQuery(create, null);

				// INSERT INTO people (name, age, address.city) VALUES (?, :age, ?)
				Insert(connection, "Ann", 34, "Oslo");
				Insert(connection, "Bo", 27, "Rome");

				// SELECT _id, name, age, address.city FROM people WHERE age > ?
				SqlSelectStatement select = new SqlSelectStatement(null);
				select.SetTable(new SqlTable("people"));
				foreach (string name in new[] { "_id", "name", "age", "address.city" }) {
					select.GetColumns().Add(new SqlGeneralColumn(name));
				}
				select.SetCriteria(new SqlCriteria(new SqlGeneralColumn("age"), ComparisonType.BIGGER, new SqlValueExpression(0)));
				QueryParameterCollection parameters = new QueryParameterCollection();
				// This single positional parameter fills SqlValueExpression(0) in the criteria, so
				// the filter reads age > 20, which both Ann (34) and Bo (27) pass.
				parameters.Add(new QueryParameter(null, 20));
				IResultSet rows = connection.ExecuteQuery(select, parameters);
				Console.WriteLine("documents with age > 20:");
				while (rows.Next()) {
					Console.WriteLine("  _id={0} name={1} age={2} city={3}", rows.GetValue(0), rows.GetValue(1), rows.GetValue(2), rows.GetValue(3));
				}
				rows.Close();

				Console.WriteLine("columns of people:");
				foreach (ColumnInfo column in connection.GetDataAccess().GetColumns(null, database, "people")) {
					Console.WriteLine("  {0} (type {1})", column.GetColumnName(), column.GetDataType());
				}
				return 0;
			}
			catch (Exception ex) {
				Console.WriteLine("error: " + ex.Message);
				return 1;
			}
			finally {
				connection.Close();
			}
		}

		private static void Insert(ConnectionAdapter connection, string name, int age, string city) {
			SqlInsertStatement insert = new SqlInsertStatement(null);
			insert.SetTable(new SqlTable("people"));
			// The expressions with indexes 0 and 1 take the unnamed parameters in the order they
			// are added (name, then city). The age expression takes its value by the name "age",
			// so the position of that parameter in the collection does not matter.
			insert.GetColumns().Add(new SqlGeneralColumn("name", new SqlValueExpression(0)));
			insert.GetColumns().Add(new SqlGeneralColumn("age", new SqlValueExpression("age", null)));
			insert.GetColumns().Add(new SqlGeneralColumn("address.city", new SqlValueExpression(1)));
			QueryParameterCollection parameters = new QueryParameterCollection();
			parameters.Add(new QueryParameter(null, name));
			parameters.Add(new QueryParameter(null, city));
			parameters.Add(new QueryParameter("age", age));
			// An insert returns a one-row result, and Next moves onto that row before column 0
			// (_id) and column 1 (success) are read.
			IResultSet info = connection.ExecuteQuery(insert, parameters);
			info.Next();
			Console.WriteLine("inserted {0}: _id={1} success={2}", name, info.GetValue(0), info.GetValue(1));
			info.Close();
		}
	}
}
