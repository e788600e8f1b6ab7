using System;
using System.Collections;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The innermost layer of the connection's data-access chain: metadata from the document
	/// server (the one catalog, databases as schemas, collections and views as tables, columns by
	/// sampling, the _id key as the index, the built-in procedures), and statements run through
	/// the command factory (SELECT and INSERT through CommandFactoryBasic with the RELATIONAL data
	/// model); a statement on DUAL runs through DualTableQuery, one on a sys_* table through
	/// MetadataQueryDataAccess.
	/// </summary>
	internal sealed class DocumentDataAccess : ProxyIDataAccess {
		/// <summary>The built-in procedures: name, description, then the names of its parameters.</summary>
		private static readonly string[][] Procedures = {
			new string[] { "GetDocument", "The documents of a collection matching a query, with a projection.", "Collection", "Query", "Projection" },
			new string[] { "SearchDocument", "The document of a collection with the given _id.", "Collection", "Id" },
			new string[] { "eval", "The value of a server-side function (its code) for the arguments that follow it.", "Function", "Args" },
			new string[] { "CreateSchema", "Writes the column schema file of a collection.", "Schema", "Collection", "FileName" },
			new string[] { "AddDocument", "Inserts a JSON document, or each document of a JSON array, into a collection.", "Collection", "Document" }
		};
		private readonly ConnectionAdapter connection;
		private readonly MetadataQueryDataAccess metadata;

		public DocumentDataAccess(ConnectionAdapter connection) : base(connection, null) {
			this.connection = connection;
			this.metadata = new MetadataQueryDataAccess(connection);
		}

		public override CatalogInfo[] GetCatalogs() {
			return new CatalogInfo[] { new CatalogInfo(connection.GetCatalogName(), null) };
		}

		/// <summary>The databases of the server.</summary>
		public override SchemaInfo[] GetSchemas(string catalog) {
			BsonElement command = WireProtocol.Element(null, 3, null);
			command.AddChild(WireProtocol.Element("listDatabases", 16, 1));
			BsonElement databases = connection.GetContext().RunCommand("admin", command).FindChildByName("databases");
			SchemaInfo[] schemas = new SchemaInfo[databases.GetChildCount()];
			for (int i = 0; i < schemas.Length; i++) {
				schemas[i] = new SchemaInfo(connection.GetCatalogName(), (string)databases.GetChildAt(i).FindChildByName("name").Value, null);
			}
			return schemas;
		}

		/// <summary>The collections (type TABLE) and views (type VIEW) of a database; no types given: both.</summary>
		public override TableInfo[] GetTables(string catalog, string schema, string table, string[] tableTypes) {
			List<TableInfo> tables = new List<TableInfo>();
			if (tableTypes == null || DataConvert.IndexOfIgnoreCase(tableTypes, "TABLE") >= 0) {
				tables.AddRange(connection.GetTables(catalog, schema, table));
			}
			if (tableTypes == null || DataConvert.IndexOfIgnoreCase(tableTypes, "VIEW") >= 0) {
				tables.AddRange(connection.GetViews(catalog, schema, table));
			}
			return tables.ToArray();
		}

		public override ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			return new MetadataProvider2(connection.GetContext(), connection.GetCatalogName()).GetColumns(Database(schema), table);
		}

		public override ForeignKeyInfo[] GetForeignKeys(string catalog, string schema, string table, int keyType) {
			return new ForeignKeyInfo[0];
		}

		/// <summary>The primary-key index of a table: one row per key column, from PrimaryKeyMetadataLoader.</summary>
		public override IndexInfo[] GetIndexes(string catalog, string schema, string table) {
			Hashtable inputs = new Hashtable();
			inputs["connection"] = connection;
			inputs["catalogName"] = catalog;
			inputs["schemaName"] = schema;
			inputs["tableName"] = table;
			LoadRequest request = new LoadRequest(inputs);
			RowCollector rows = new RowCollector();
			request.GetListeners().AddListener(new RowListener(rows));
			new PrimaryKeyMetadataLoader().LoadPrimaryKeys(request);
			IndexInfo[] indexes = new IndexInfo[rows.GetRows().GetItemCount()];
			for (int i = 0; i < indexes.Length; i++) {
				MetadataRow row = rows.GetRows().GetItemAt(i);
				indexes[i] = new IndexInfo(row.GetString("BaseCatalogName"), row.GetString("BaseSchemaName"), row.GetString("TableName"), row.GetString("IndexName"), row.GetString("ColumnName"),
					DataConvert.ToBoolean(row.GetString("IsUnique"), false), DataConvert.ToBoolean(row.GetString("IsKey"), false), DataConvert.ToInt(row.GetString("IndexType"), 0), null, i + 1, null);
			}
			return indexes;
		}

		/// <summary>The built-in procedures, or the one named.</summary>
		public override SpInfo[] GetProcedures(string catalog, string schema, string procedure) {
			List<SpInfo> procedures = new List<SpInfo>();
			foreach (string[] entry in Procedures) {
				if (procedure == null || DataConvert.EqualsIgnoreCase(procedure, entry[0])) {
					procedures.Add(new SpInfo(connection.GetCatalogName(), Database(schema), entry[0], "PROCEDURE", entry[1], null));
				}
			}
			return procedures.ToArray();
		}

		/// <summary>The input parameters (text) of a built-in procedure, then its result column (type 6) where it has a fixed one.</summary>
		public override SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
			List<SpParameterInfo> parameters = new List<SpParameterInfo>();
			foreach (string[] entry in Procedures) {
				if (DataConvert.EqualsIgnoreCase(procedure, entry[0])) {
					for (int i = 2; i < entry.Length; i++) {
						parameters.Add(new SpParameterInfo(i - 1, entry[0] + "." + entry[i], connection.GetCatalogName(), Database(schema), entry[0], entry[i], 1, DataTypeEnum.String, 2000, 0, 0, true, false, "VARCHAR", null, null));
					}
					if (entry[0] == "GetDocument" || entry[0] == "SearchDocument") {
						// The result column (type 6): each document as JSON text.
						parameters.Add(new SpParameterInfo(entry.Length - 1, entry[0] + ".DOCUMENT", connection.GetCatalogName(), Database(schema), entry[0], "DOCUMENT", 6, DataTypeEnum.String, 2000, 0, 0, true, false, "VARCHAR", null, null));
					}
				}
			}
			return parameters.ToArray();
		}

		public override IDataStatement CreateStatement(SQLQuery query) {
			return new MetadataStatement(connection, query);
		}

		public override IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parameters, int flags) {
			SqlParser parser = statement.GetQuery().GetQuery();
			SqlTable table = parser.GetStatement().GetTable();
			string name = table == null ? null : table.GetName();
			if (DataConvert.EqualsIgnoreCase("DUAL", name)) {
				return new DualTableQuery().Execute(connection, parser, parameters, flags);
			}
			if (name != null && name.StartsWith("sys_", StringComparison.OrdinalIgnoreCase)) {
				return metadata.ExecuteQuery(statement, parameters, flags);
			}
			IDataCommand command = DataConvert.EqualsIgnoreCase("RELATIONAL", connection.GetConnectionProperty("DataModel")) && (parser.GetStatement() is SqlQueryStatement || parser.GetStatement() is SqlInsertStatement)
				? new CommandFactoryBasic(connection, connection.GetContext(), parser.GetStatement(), parameters).CreateCommand()
				: new CommandFactory(connection, connection.GetContext(), parser.GetStatement(), parameters, false).CreateCommand();
			if (command == null) {
				// A CALL of a procedure the factory does not know.
				throw MessageFormatter.CreateException((Exception)null, "The query '{0}' is not supported.", new object[] { parser.GetOriginal() ?? "CALL " + ((SqlCallSPStatement)parser.GetStatement()).GetSPName() });
			}
			return command.Execute();
		}

		private string Database(string schema) {
			return schema != null ? schema : connection.GetContext().GetOptions().DefaultDatabase;
		}
	}
}
