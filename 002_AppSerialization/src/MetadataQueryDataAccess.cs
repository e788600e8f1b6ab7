using System;

using EvdeFen.Sql;

namespace App.Serialization
{
    /// <summary>
	/// A data access class used to execute metadata queries on a database that represents its Sys tables in Metadata.
	/// </summary>
	internal class MetadataQueryDataAccess : ProxyIDataAccess, IQueryEvaluation
	{
		private ConnectionAdapter m_connection;

		public MetadataQueryDataAccess(IDataConnection connection)
			: base(connection, null)
		{
			if (connection is ConnectionAdapter)
				m_connection = (ConnectionAdapter)connection;
		}

		/// <summary>
		/// Sets the connection associated with this data context.
		/// </summary>
		public void SetConnection(IDataConnection connection)
		{
			if (connection is ConnectionAdapter)
				m_connection = (ConnectionAdapter)connection;
			return;
		}

		public IQueryEvaluationResult CanExecute(SQLQuery query)
		{
				// Every query is reported as executable here; non-SELECT statements are rejected
				// later in ExecuteQuery.
				return new SelectEvaluationResult(query);
		}

		public IQueryEvaluationResult CanExecuteCUD(SQLQuery query)
		{
			// Insert, update and delete are never supported against metadata tables.
			return new UpdateEvaluationResult(ResultInfo.None);
		}

		/// <summary>
		/// Queries a bound resource for its connection object.
		/// </summary>
		public IDataConnection GetConnection()
		{
			return m_connection;
		}

		/// <summary>
		/// Gets the columns metadata of a live or cached resource based on specified search criteria. Can be used to query a catalog, schema, or table.
		/// </summary>
		/// <param name="catalogName">The catalog name. The catalog name is case sensitive.</param>
		/// <param name="schemaName">The schema name. The schema name is case sensitive.</param>
		/// <param name="tableName">The table name. The table name is case sensitive.</param>
		public override ColumnInfo[] GetColumns(string catalogName, string schemaName, string tableName)
		{		
			MetadataTable metadataTable = GetMetadataTable(catalogName, schemaName, tableName);
			// Columns come from the shared static metadata table, so all connections see the same
			// table object.
			ColumnInfo[] columns = metadataTable.GetColumns();
			return columns;
		}		

        public override IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parms, int count)
		{			
			SQLQuery query = statement.GetQuery();
			SqlParser parser = query.GetQuery();
			if (parser.GetSelect() == null)
				throw ErrorFactory.Create(400, MessageFormatter.Format("Only SELECT queries can be executed on metadata tables.", new object[0]));
			SqlQueryStatement select = parser.GetSelect();

			//When dealing with select using metadata translation, we may need to evaluate functions. This builds the collection of ColumnInfo metadata 
			//from select column expressions so the FormulaEvaluationContext can evaluate them
			SqlTable table = select.GetTable();
			NameTableMap<string, ColumnTable> metadataCollection = new NameTableMap<string, ColumnTable>();
			// Column metadata is gathered only when the query names a table, so functions over its
			// columns can be typed.
			if (table != null && !DataConvert.IsNullOrEmpty(table.GetName()))
			{
				ColumnInfo[] colInfo = GetColumns(table.GetCatalog(), table.GetSchema(), table.GetName());
				if (!DataConvert.IsNullOrEmpty(select.GetTableName()))
				{
					// Keyed by the lower-cased table name so the resolver's lower-cased lookups
					// match.
					metadataCollection.Put(select.GetTableName().ToLower(), new ColumnTable(colInfo));			
				}
			}

			if (PermissionChecker.IsSchemaOnly(count))
			{
				// When the count check passes an empty row list is returned with metadata only,
				// without reading the table.
				MetadataResultSet results = new MetadataResultSet(m_connection, select, new WrappedList<MetadataRow>());
                results.SetTables(metadataCollection);
				return results;
			}
			else
			{
				// This branch dereferences table, so a query with no table throws
				// NullReferenceException here.
				MetadataTable metadataTable = GetMetadataTable(table.GetCatalog(), table.GetSchema(), table.GetName());
				
				WrappedList<MetadataRow> rows = metadataTable.GetRows(this, select, parms);
				
				MetadataResultSet results = new MetadataResultSet(m_connection, select, rows, parms);
                results.SetTables(metadataCollection);

				return results;
			}
		}

		/// <summary>
		/// Overrides the DataContext CreateStatement
		/// </summary>
        public override IDataStatement CreateStatement(SQLQuery query)
        {
            IDataStatement statement = null;
            // A downstream data access gets first chance to create the statement; a
            // MetadataStatement is used only if it returns none.
            if (_next != null)
            {
                statement = _next.CreateStatement(query);
            }
            if (statement == null)
            {
                statement = new MetadataStatement(m_connection, query);
            }

            return statement;
        }

        private static object m_lock = new object();

        /// <summary>
        /// Factory 
        /// </summary>
        private static MetadataTableFactory m_metadataTemp = null;
        private static MetadataTableFactory GetFactory()
        {
            // Double-checked so the factory is created once without locking on every call.
            if (m_metadataTemp == null)
            {
                lock (m_lock)
                {
                    if (m_metadataTemp == null)
                        m_metadataTemp = new MetadataTableFactory();
                }
            }

            return m_metadataTemp;
        }

        /// <summary>
        /// Shared across all instances; tables are created once and reused.
        /// </summary>
        private static WrappedList<MetadataTable> m_metadataList = new WrappedList<MetadataTable>();

        /// <summary>
        /// Singleton for metadata context table lookup.
        /// Creates and adds tables to the metadata context list if they don't already exist.
        /// Will never return null.
        /// </summary>
        /// <param name="catalog">The desired metadata table's original catalog.</param>
        /// <param name="schema">The desired metadata table's original schema.</param>
        /// <param name="tableName">The desired name of the metadata table.</param>
        /// <returns>Metadata table of the desired name.</returns>
        private static MetadataTable GetMetadataTable(string catalog, string schema, string tableName)
        {
            MetadataTable table = null;

            // Lookup is a linear scan by table name; the scan and the append hold m_lock, so two
            // connections neither add the same table twice nor read the list while it grows.
            lock (m_lock)
            {
                for (int i = 0; (i < m_metadataList.GetItemCount()); i++)
                {
                    MetadataTable current = m_metadataList.GetItemAt(i);
                    if (DataConvert.EqualsIgnoreCase(current.Name, tableName))
                    {
                        table = current;
                        break;
                    }
                }
                if (table == null)
                {
                    // The factory throws for unknown names, so an unknown table is never added to the
                    // list.
                    table = GetFactory().CreateTable(catalog, schema, tableName);
                    m_metadataList.Add(table);
                }
            }

            return table;
        }
	}

    internal sealed class MetadataTableFactory
    {
        public MetadataTable CreateTable(string catalog, string schema, string tableName)
        {
            MetadataTable table;
            // Names are matched one by one; the first match wins and both connection-property
            // spellings map to the same table.
            if (DataConvert.EqualsIgnoreCase("sys_catalogs", tableName))
                table = new CatalogsTable();
            else if (DataConvert.EqualsIgnoreCase("sys_schemas", tableName))
                table = new SchemasTable();
            else if (DataConvert.EqualsIgnoreCase("sys_tables", tableName))
                table = new TablesTable();
            else if (DataConvert.EqualsIgnoreCase("sys_procedures", tableName))
                table = new ProceduresTable();
            else if (DataConvert.EqualsIgnoreCase("sys_tablecolumns", tableName))
                table = new ColumnsTable();
            else if (DataConvert.EqualsIgnoreCase("sys_keycolumns", tableName))
                table = new KeyColumnsTable();
            else if (DataConvert.EqualsIgnoreCase("sys_foreignkeys", tableName))
                table = new ForeignKeysTable();
            else if (DataConvert.EqualsIgnoreCase("sys_procedureparameters", tableName))
                table = new ProcedureParametersTable();
            else if (DataConvert.EqualsIgnoreCase("sys_indexes", tableName))
                table = new IndexesTable();
            else if (DataConvert.EqualsIgnoreCase("sys_connection_properties", tableName) || DataConvert.EqualsIgnoreCase("sys_connection_props", tableName))
                table = new ConnectionPropertiesTable();
            else if (DataConvert.EqualsIgnoreCase("sys_tableTypes", tableName))
                table = new TableTypesTable();
            else if (DataConvert.EqualsIgnoreCase("sys_sqlinfo", tableName))
                table = new SqlInfoTable();
            else if (DataConvert.EqualsIgnoreCase("sys_querystats", tableName))
                table = new QueryStatsTable();
            else if (DataConvert.EqualsIgnoreCase("sys_syncstatus", tableName))
                table = new SyncStatusTable();
            else if (DataConvert.EqualsIgnoreCase("sys_identity", tableName))
                table = new IdentityTable();
            else if (DataConvert.EqualsIgnoreCase("sys_options", tableName))
                table = new OptionsTable();
            else if (DataConvert.EqualsIgnoreCase("sys_information", tableName))
                table = new InformationTable();
			else
                throw new DataException("", MessageFormatter.Format("The table [{0}] does not exist.", new object[] { tableName }));
            // Every branch assigns a table or throws, so the result is never null.
            return table;
        }
    }
}
