/*
 * Caches database metadata in three tables: catalogs, schemas, tables and procedures, then
 * columns, procedure parameters and indexes. Selects and table-existence checks go through
 * readConnection, while create-table statements, inserts and transactions go through
 * writeConnection. For object lists, the status table records with "F" which catalog, schema,
 * element type and table type have been saved, and the object Get methods answer only when such a
 * row exists. Column, parameter and index lookups check only that their table exists. Save methods
 * create missing tables, then insert one parameterized row per item inside a transaction that
 * commits at the end or rolls back on failure.
 */
using System;
using EvdeFen.Sql;

namespace App.Serialization
{
    /// <summary>
    /// Derives from MetadataStorageBase. The three table names are static fields, so every instance
    /// reads and writes the same tables on whatever database its two connections reach.
    /// </summary>
    internal class MetadataStorage : MetadataStorageBase  
    {
        /// <summary>
        /// Used for every select and for the table-existence checks. GetCapabilities also inspects
        /// its runtime type.
        /// </summary>
        private MetadataConnection readConnection;

        /// <summary>
        /// Runs create-table statements, inserts and the Begin, Commit and Rollback calls around
        /// them. EnsureConnected connects it explicitly, and SaveCatalogs is the only caller of
        /// EnsureConnected.
        /// </summary>
        private MetadataConnection writeConnection;

        /// <summary>
        /// Turns each built SQLQuery into a statement that one of the two connections then
        /// executes. Every select, insert and create in this class passes through it.
        /// </summary>
        private IDataAccess dataAccess;

        /// <summary>
        /// Written to only by SaveCatalogs, at critical level under the source "DbMetadataStorage",
        /// when a save fails.
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// Null until EnsureConnected first succeeds. After that it holds the write connection's
        /// auto-commit setting and also serves as the marker that Connect has already run.
        /// </summary>
        private bool? autoCommit;

        /// <summary>
        /// Any exception while obtaining the connections or the logger is passed on to the caller,
        /// so no instance is left with null fields.
        /// </summary>
        public MetadataStorage(ConnectionAdapter provider, IDataAccess dataAccess)
        {
            try
            {
                // Each field gets its own CreateCacheConnection call with the same argument. From
                // here on, reads use the first field and writes use the second.
                this.readConnection = provider.CreateCacheConnection(true);
                this.writeConnection = provider.CreateCacheConnection(true);
                this.logger = provider.GetLogger();
                // The data access object is stored as given. A null value would surface only as a
                // NullReferenceException when the first statement is built.
                this.dataAccess = dataAccess;
            }
            catch (System.Exception)
            {
                // A bare throw rethrows the caught exception with its original stack trace intact.
                throw;
            }
        }

        public CatalogInfo[] GetCatalogs()
        {
            CatalogInfo[] result;
            // Both checks are needed: the status table may be missing entirely, and even when it
            // exists there may be no "F" row for element type Catalog. Catalog and schema are null
            // here, so QueryStatus adds no condition for them and any Catalog status row counts.
            if (!this.StatusTableExists() || !IsCached(null, null, "Catalog", null))
            {
                // Null means not cached. ReadCatalogs also returns null when the select finds no
                // rows, so a caller cannot tell the two cases apart.
                result = null;
            }
            else
            {
                CatalogMapper catalogMapper = new CatalogMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                // The select list is the mapper's GetColumns in order, the same list SaveCatalogs
                // uses to name the insert columns. What is written is therefore what is read back.
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(catalogMapper.GetColumns()));
                // Only the element type filters here, so every catalog row in the objects table is
                // returned.
                sqlSelectStatement.SetCriteria(MetadataStorage.BuildAndCriteria(new string[]
                {
                    CatalogMapper.ElementTypeColumn.Name
                }, new string[]
                {
                    "Catalog"
                }));
                // Catalog rows share the objects table with schema, table and procedure rows. The
                // element type condition above is the only thing that separates them.
                sqlSelectStatement.SetTable(new SqlTable(ObjectsTable));
                // Declared before the try so that the finally block can close it even when reading
                // fails partway.
                IResultSet resultSet = null;
                try
                {
                    // No parameters are bound, so null is passed. The filter values are already
                    // embedded in the criteria as string value expressions.
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    // ReadCatalogs swallows any read or mapping error and returns null, so this
                    // method only throws if the query itself fails.
                    result = this.ReadCatalogs(resultSet, catalogMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;
        }

        public void SaveCatalogs(CatalogInfo[] catalogs)
        {
            // The status table is created here, outside and before the transaction that follows,
            // so its creation is not undone by a later rollback.
            if (!this.StatusTableExists())
            {
                this.CreateStatusTable();
            }
            CatalogMapper catalogMapper = new CatalogMapper();
            SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
            // The status row records element type Catalog with status "F", the pair IsCached later
            // requires. Catalog and schema columns are not set, which matches the null catalog and
            // schema that GetCatalogs passes.
            sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.ElementTypeColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "Catalog"))));
            sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.StatusColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "F"))));
            // This statement is only built here. It executes later, inside the transaction, ahead
            // of the object inserts.
            SqlInsertStatement sqlInsertStatement = new SqlInsertStatement(null);
            sqlInsertStatement.SetTable(new SqlTable(MetadataStorage.StatusTable));
            sqlInsertStatement.SetColumns(sqlCollection);
            FieldDescriptor[] descriptors = catalogMapper.GetColumns();
            // The variable is reused for the objects insert, which binds named parameters instead
            // of the literal values used in the status row.
            sqlCollection = new SqlCollection<SqlColumn>();
            QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
            for (int i = 0; i < descriptors.Length; i++)
            {
                // Parameters are bound by position: parameter i receives value i of the mapper's
                // row. The row layout must therefore follow the same order as GetColumns. For
                // example, with three mapper columns the insert uses p0, p1 and p2, filled from
                // row.GetValue(0), row.GetValue(1) and row.GetValue(2).
                sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                // Each QueryParameter starts with a null value and is refilled for every catalog
                // before its insert runs.
                queryParameterCollection.Add(new QueryParameter("p" + i, null));
            }
            // Built once and executed again for each catalog with refreshed parameter values, so
            // the SQL text is the same for every row.
            SqlInsertStatement objectsInsertStatement = new SqlInsertStatement(null);
            objectsInsertStatement.SetTable(new SqlTable(MetadataStorage.ObjectsTable));
            objectsInsertStatement.SetColumns(sqlCollection);
            try
            {
                // Connecting happens inside the try, so a connect failure is logged and wrapped
                // like any other save error.
                this.EnsureConnected();
                this.writeConnection.BeginTransaction();
                // The status row is inserted before any object row. On failure the rollback
                // removes it together with the object rows.
                this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), null, 0);
                // Existence is checked through readConnection, while creation runs on
                // writeConnection after the status insert, inside the open transaction.
                if (!this.ObjectsTableExists())
                {
                    this.CreateObjectsTable();
                }
                // An empty array still commits the status row. A later GetCatalogs then passes the
                // cache check, finds no rows, and gets null from ReadCatalogs. A null array throws
                // here and takes the failure path below.
                for (int j = 0; j < catalogs.Length; j++)
                {
                    CatalogInfo catalogInfo = catalogs[j];
                    RowValues row = catalogMapper.ToRow(catalogInfo);
                    for (int k = 0; k < queryParameterCollection.Size(); k++)
                    {
                        // Row value k goes to parameter pk, so catalog k's values fill p0, p1 and
                        // onward in the mapper's column order.
                        queryParameterCollection.Get(k).SetValue(row.GetValue(k));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(objectsInsertStatement), 1)), queryParameterCollection, 0);
                }
                // Only a commit makes the status row and the catalog rows visible as a unit.
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // The failure is logged before rollback is attempted, so the message is recorded
                // even if the rollback fails.
                this.logger.Log(LOG_LEVEL.CRITICAL, "DbMetadataStorage", DataConvert.GetExceptionMessage(ex));
                try
                {
                    // Rollback runs in its own try so that a rollback failure cannot replace the
                    // original exception.
                    this.writeConnection.RollbackTransaction();
                }
                catch (System.Exception)
                {
                    // When rollback fails, the message logged is still that of the original save
                    // exception, not the rollback's.
                    this.logger.Log(LOG_LEVEL.CRITICAL, "DbMetadataStorage", DataConvert.GetExceptionMessage(ex));
                }
                // Callers always receive a DataException that wraps the original exception,
                // whether or not the rollback succeeded.
                throw new DataException("DbMetadataStorage", DataConvert.GetExceptionMessage(ex), ex);
            }
        }

        public SchemaInfo[] GetSchemas(string catalog)
        {
            SchemaInfo[] result;
            // The catalog narrows the status check. A null catalog adds no condition, so a Schema
            // status row saved for any catalog answers for it.
            if (!this.StatusTableExists() || !IsCached(catalog, null, "Schema", null))
            {
                result = null;
            }
            else
            {
                SchemaMapper schemaMapper = new SchemaMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(schemaMapper.GetColumns()));
                // A null catalog drops the catalog condition and leaves only element type Schema,
                // so schemas of every catalog are returned together.
                sqlSelectStatement.SetCriteria(MetadataStorage.BuildAndCriteria(new string[]
                {
                    SchemaMapper.CatalogNameColumn.Name,
                    SchemaMapper.ElementTypeColumn.Name
                }, new string[]
                {
                    catalog,
                    "Schema"
                }));
                sqlSelectStatement.SetTable(new SqlTable(ObjectsTable));
                IResultSet resultSet = null;
                try
                {
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    // ReadSchemas turns an empty result or a mapping error into null, the same
                    // value as a cache miss.
                    result = this.ReadSchemas(resultSet, schemaMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;
        }

        public void SaveSchemas(string catalog, SchemaInfo[] schemas)
        {
            // The status table is created before the transaction starts, so a later rollback
            // leaves the table itself in place.
            if (!this.StatusTableExists())
            {
                this.CreateStatusTable();
            }
            try
            {
                // The transaction starts first, so everything after it runs inside it, including
                // any objects-table creation.
                this.writeConnection.BeginTransaction();
                SchemaMapper schemaMapper = new SchemaMapper();
                SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
                // The status row records the catalog, element type Schema and "F". GetSchemas
                // looks it up through IsCached using the same catalog value.
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.CatalogColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, catalog))));
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.ElementTypeColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "Schema"))));
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.StatusColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "F"))));
                SqlInsertStatement sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(MetadataStorage.StatusTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), null, 0);
                if (!this.ObjectsTableExists())
                {
                    this.CreateObjectsTable();
                }
                FieldDescriptor[] descriptors = schemaMapper.GetColumns();
                sqlCollection = new SqlCollection<SqlColumn>();
                QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
                for (int i = 0; i < descriptors.Length; i++)
                {
                    sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                    queryParameterCollection.Add(new QueryParameter("p" + i, null));
                }
                // A fresh insert statement replaces the status insert, which has already run, and
                // targets the objects table with the named parameters.
                sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(ObjectsTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // The catalog argument appears only in the status row. Each object row takes its
                // values from its SchemaInfo through the mapper.
                for (int i = 0; i < schemas.Length; i++)
                {
                    SchemaInfo schemaInfo = schemas[i];
                    RowValues row = schemaMapper.ToRow(schemaInfo);
                    for (int j = 0; j < queryParameterCollection.Size(); j++)
                    {
                        // Position j in the mapper's row fills parameter pj, so the row layout
                        // must follow GetColumns.
                        queryParameterCollection.Get(j).SetValue(row.GetValue(j));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), queryParameterCollection, 0);
                }
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // Rollback discards the status row as well as any schema rows inserted before the
                // failure.
                this.writeConnection.RollbackTransaction();
                // The caught exception is rethrown unwrapped, unlike SaveCatalogs, which wraps it
                // in a DataException and logs it.
                throw ex;
            }
        }

        /// <summary>
        /// Returns null unless every requested table type, or all types, are cached for the catalog
        /// and schema. The select then returns the cached tables of the requested types, narrowed
        /// by the table name.
        /// </summary>
        public TableInfo[] GetTables(string catalog, string schema, string table, string[] tableTypes)
        {
            TableInfo[] result;
            // With tableTypes {"T1","T2"}, the check passes if a status row without a type exists,
            // or if "F" rows exist for both T1 and T2. A row for T1 alone is not enough.
            if (!this.StatusTableExists() || !IsCached(catalog, schema, "Table", tableTypes))
            {
                result = null;
            }
            else
            {
                TableMapper tableMapper = new TableMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(tableMapper.GetColumns()));
                // A null table name drops the name condition, so every cached table of the catalog
                // and schema is returned, subject to the type filter below.
                SqlConditionNode whereConditions = MetadataStorage.BuildAndCriteria(new string[]
                {
                    TableMapper.CatalogNameColumn.Name,
                    TableMapper.SchemaNameColumn.Name,
                    TableMapper.NameColumn.Name,
                    TableMapper.ElementTypeColumn.Name
                }, new string[]
                {
                    catalog,
                    schema,
                    table,
                    "Table"
                });
                // Requested table types keep only the tables of those types, as in QueryStatus.
                if (tableTypes != null && tableTypes.Length > 0)
                {
                    // One TypeColumn entry per requested type lines the columns up with the
                    // values, because BuildCriteria pairs them by index. A null entry in
                    // tableTypes is skipped there.
                    string[] typeColumns = new string[tableTypes.Length];
                    for (int i = 0; i < tableTypes.Length; i++)
                    {
                        typeColumns[i] = TableMapper.TypeColumn.Name;
                    }
                    // The type OR is nested under an AND with the base conditions, giving (catalog
                    // AND schema AND name AND Table) AND (Type = 'T1' OR Type = 'T2').
                    whereConditions = new SqlCondition(whereConditions, SqlLogicalOperator.And, MetadataStorage.BuildCriteria(typeColumns, tableTypes, SqlLogicalOperator.Or));
                }
                sqlSelectStatement.SetCriteria(whereConditions);
                sqlSelectStatement.SetTable(new SqlTable(ObjectsTable));
                IResultSet resultSet = null;
                try
                {
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    // ReadTables returns null for an empty result, so a request whose types are
                    // cached but have no tables looks like a miss.
                    result = this.ReadTables(resultSet, tableMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;

        }

        public void SaveTables(string catalog, string schema, string table, string[] tableTypes, TableInfo[] tables)
        {
            if (!this.StatusTableExists())
            {
                // The status table must exist before the loop below, because IsCached queries it
                // for each table.
                this.CreateStatusTable();
            }
            // A table of a type already cached for the catalog and schema was inserted by an earlier
            // save, so it is not inserted again.
            bool[] cachedTables = new bool[tables.Length];
            for (int i = 0; i < tables.Length; i++)
            {
                // A table with a null type never counts as cached and is always inserted. Because
                // IsCached first tries all types, a typeless status row marks every typed table as
                // cached. These flags are computed before the transaction, so the status rows this
                // save writes do not affect them.
                cachedTables[i] = tables[i].GetTableType() != null && IsCached(catalog, schema, "Table", new string[] { tables[i].GetTableType() });
            }
            try
            {
                // The status inserts and the table inserts below share this one transaction and
                // commit or roll back together.
                this.writeConnection.BeginTransaction();
                TableMapper tableMapper = new TableMapper();
                SqlCollection<SqlColumn> sqlCollection = null;
                SqlInsertStatement sqlInsertStatement = null;
                string[] typeEntries = null;
                // A null tableTypes becomes a single null entry. Exactly one status row is then
                // written, and it carries no table type, which IsCached reads as all types cached.
                if (tableTypes != null)
                {
                    typeEntries = tableTypes;
                }
                else
                {
                    typeEntries = new string[1];
                }
                string[] statusTypes = typeEntries;
                // One status row is written per requested type. For example, {"T1","T2"} writes
                // two rows, each with catalog, schema, its type, element type Table and "F".
                for (int k = 0; k < statusTypes.Length; k++)
                {
                    string value = statusTypes[k];
                    sqlCollection = new SqlCollection<SqlColumn>();
                    sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.CatalogColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, catalog))));
                    sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.SchemaColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, schema))));
                    // The table type column is added only for a non-null type, which is not the case
                    // for the placeholder from a null tableTypes array.
                    if (value != null)
                    {
                        sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.TableTypeColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, value))));
                    }
                    sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.ElementTypeColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "Table"))));
                    sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.StatusColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "F"))));
                    sqlInsertStatement = new SqlInsertStatement(null);
                    sqlInsertStatement.SetTable(new SqlTable(MetadataStorage.StatusTable));
                    sqlInsertStatement.SetColumns(sqlCollection);
                    // Each status insert is built and executed separately because the type column
                    // differs from row to row.
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), null, 0);
                }
                // Creation happens after the status rows and inside the transaction, on
                // writeConnection.
                if (!this.ObjectsTableExists())
                {
                    this.CreateObjectsTable();
                }
                // The parameter list mirrors TableMapper.GetColumns, and the same list names the
                // select columns in GetTables.
                FieldDescriptor[] descriptors = tableMapper.GetColumns();
                sqlCollection = new SqlCollection<SqlColumn>();
                QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
                for (int i = 0; i < descriptors.Length; i++)
                {
                    sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                    queryParameterCollection.Add(new QueryParameter("p" + i, null));
                }
                sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(MetadataStorage.ObjectsTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // Every table is inserted unless its type was cached before. The table argument is
                // unused here, and the table name comes from each TableInfo through the mapper.
                for (int i = 0; i < tables.Length; i++)
                {
                    // Skipping keeps this save from adding a second copy of a table whose type an
                    // earlier save already marked as cached.
                    if (cachedTables[i])
                    {
                        continue;
                    }
                    TableInfo tableInfo = tables[i];
                    RowValues row = tableMapper.ToRow(tableInfo);
                    for (int k = 0; k < queryParameterCollection.Size(); k++)
                    {
                        // Row value k from the mapper fills parameter pk before each execution of
                        // the shared insert.
                        queryParameterCollection.Get(k).SetValue(row.GetValue(k));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), queryParameterCollection, 0);
                }
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // Rollback discards the status rows written above as well as any table rows
                // inserted before the failure.
                this.writeConnection.RollbackTransaction();
                throw ex;
            }
        }

        public SpInfo[] GetProcedures(string catalog, string schema, string procedure)
        {
            SpInfo[] result;
            // No table types apply, so only catalog, schema and element type Procedure decide the
            // cache check. The procedure name plays no part in it.
            if (!this.StatusTableExists() || !IsCached(catalog, schema, "Procedure", null))
            {
                result = null;
            }
            else
            {
                ProcedureMapper procedureMapper = new ProcedureMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(procedureMapper.GetColumns()));
                // A null procedure name returns every cached procedure of the catalog and schema.
                // A null catalog or schema likewise widens the match.
                sqlSelectStatement.SetCriteria(MetadataStorage.BuildAndCriteria(new string[]
                {
                    ProcedureMapper.CatalogNameColumn.Name,
                    ProcedureMapper.SchemaNameColumn.Name,
                    ProcedureMapper.NameColumn.Name,
                    ProcedureMapper.ElementTypeColumn.Name
                }, new string[]
                {
                    catalog,
                    schema,
                    procedure,
                    "Procedure"
                }));
                sqlSelectStatement.SetTable(new SqlTable(ObjectsTable));
                IResultSet resultSet = null;
                try
                {
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    // ReadProcedures maps every row in result order and returns null for an empty
                    // result or any mapping error.
                    result = this.ReadProcedures(resultSet, procedureMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;
        }

        public void SaveProcedures(string catalog, string schema, string procedure, SpInfo[] procedures)
        {
            if (!this.StatusTableExists())
            {
                // The status table is created outside the transaction, so a rollback does not
                // remove it.
                this.CreateStatusTable();
            }
            try
            {
                this.writeConnection.BeginTransaction();
                ProcedureMapper procedureMapper = new ProcedureMapper();
                SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.CatalogColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, catalog))));
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.SchemaColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, schema))));
                // No table type column is set, which matches the null tableTypes that
                // GetProcedures passes to IsCached.
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.ElementTypeColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "Procedure"))));
                sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.StatusColumn.Name, new SqlValueExpression(new SqlValue(SqlValueType.STRING, "F"))));
                SqlInsertStatement sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(MetadataStorage.StatusTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // The status row goes in first, inside the transaction, so it is committed only
                // together with the procedure rows.
                this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), null, 0);
                if (!this.ObjectsTableExists())
                {
                    this.CreateObjectsTable();
                }
                FieldDescriptor[] descriptors = procedureMapper.GetColumns();
                sqlCollection = new SqlCollection<SqlColumn>();
                QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
                for (int i = 0; i < descriptors.Length; i++)
                {
                    sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                    queryParameterCollection.Add(new QueryParameter("p" + i, null));
                }
                sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(MetadataStorage.ObjectsTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // One parameterized insert per SpInfo, each filled from the mapper's row in
                // GetColumns order.
                for (int i = 0; i < procedures.Length; i++)
                {
                    SpInfo spInfo = procedures[i];
                    RowValues row = procedureMapper.ToRow(spInfo);
                    for (int k = 0; k < queryParameterCollection.Size(); k++)
                    {
                        queryParameterCollection.Get(k).SetValue(row.GetValue(k));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), queryParameterCollection, 0);
                }
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // Rollback removes the status row as well as any procedure rows inserted so far,
                // and the exception is then rethrown unwrapped.
                this.writeConnection.RollbackTransaction();
                throw ex;
            }
        }

        public ColumnInfo[] GetColumns(string catalog, string schema, string table)
        {
            ColumnInfo[] result;
            // Only the columns table's existence is checked, because column lists write no status
            // row. An existing table with no matching rows yields null from ReadColumns, the same
            // as a miss.
            if (!this.ColumnsTableExists())
            {
                result = null;
            }
            else
            {
                ColumnMapper columnMapper = new ColumnMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(columnMapper.GetColumns()));
                // The element type keeps the index and parameter rows of the shared columns table
                // out.
                sqlSelectStatement.SetCriteria(MetadataStorage.BuildAndCriteria(new string[]
                {
                    ColumnMapper.CatalogNameColumn.Name,
                    ColumnMapper.SchemaNameColumn.Name,
                    ColumnMapper.TableNameColumn.Name,
                    ColumnMapper.ElementTypeColumn.Name
                }, new string[]
                {
                    catalog,
                    schema,
                    table,
                    "Column"
                }));
                // Column rows live in the columns table, which index and procedure parameter rows
                // share.
                sqlSelectStatement.SetTable(new SqlTable(ColumnsTable));
                IResultSet resultSet = null;
                try
                {
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    result = this.ReadColumns(resultSet, columnMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;
        }

        public void SaveColumns(string catalog, string schema, string table, ColumnInfo[] columns)
        {
            // Column rows go straight to the columns table without a status row. The table is
            // created before the transaction begins.
            if (!this.ColumnsTableExists())
            {
                this.CreateColumnsTable();
            }
            try
            {
                // The transaction covers only the inserts, so a failure rolls back every column
                // row of this call.
                this.writeConnection.BeginTransaction();
                ColumnMapper columnMapper = new ColumnMapper();
                FieldDescriptor[] descriptors = columnMapper.GetColumns();
                SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
                QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
                for (int i = 0; i < descriptors.Length; i++)
                {
                    sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                    queryParameterCollection.Add(new QueryParameter("p" + i, null));
                }
                SqlInsertStatement sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(ColumnsTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // Nothing is deleted first, so rows already stored for the same table remain
                // alongside the new ones. Each row's values come only from its ColumnInfo.
                for (int i = 0; i < columns.Length; i++)
                {
                    ColumnInfo columnInfo = columns[i];
                    RowValues row = columnMapper.ToRow(columnInfo);
                    for (int k = 0; k < queryParameterCollection.Size(); k++)
                    {
                        // Parameter pk receives value k of the mapper's row, matching the insert
                        // column order built above.
                        queryParameterCollection.Get(k).SetValue(row.GetValue(k));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), queryParameterCollection, 0);
                }
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                this.writeConnection.RollbackTransaction();
                throw ex;
            }
        }

        public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure)
        {
            SpParameterInfo[] result;
            // Like the other columns-table lookups, this checks only that the table exists, with
            // no status row involved.
            if (!this.ColumnsTableExists())
            {
                result = null;
            }
            else
            {
                ProcedureParameterMapper parameterMapper = new ProcedureParameterMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(parameterMapper.GetColumns()));
                // Unlike the column and index lookups, no element type condition is added, so rows
                // match by catalog, schema and procedure name only. When all three are null,
                // BuildCriteria has no conditions to join.
                sqlSelectStatement.SetCriteria(MetadataStorage.BuildAndCriteria(new string[]
                {
                    ProcedureParameterMapper.CatalogNameColumn.Name,
                    ProcedureParameterMapper.SchemaNameColumn.Name,
                    ProcedureParameterMapper.ProcedureNameColumn.Name
                }, new string[]
                {
                    catalog,
                    schema,
                    procedure
                }));
                sqlSelectStatement.SetTable(new SqlTable(ColumnsTable));
                IResultSet resultSet = null;
                try
                {
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    // ReadProcedureParameters returns null for an empty result or any mapping
                    // failure.
                    result = this.ReadProcedureParameters(resultSet, parameterMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;
        }

        public void SaveProcedureParameters(string catalog, string schema, string procedure, SpParameterInfo[] parameters)
        {
            // The columns table is created outside the transaction, so a rollback leaves it in
            // place.
            if (!this.ColumnsTableExists())
            {
                this.CreateColumnsTable();
            }
            try
            {
                this.writeConnection.BeginTransaction();
                ProcedureParameterMapper parameterMapper = new ProcedureParameterMapper();
                FieldDescriptor[] descriptors = parameterMapper.GetColumns();
                SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
                QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
                for (int i = 0; i < descriptors.Length; i++)
                {
                    sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                    queryParameterCollection.Add(new QueryParameter("p" + i, null));
                }
                SqlInsertStatement sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(ColumnsTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // Each SpParameterInfo becomes one row through the mapper and is inserted with the
                // same statement and refreshed parameters.
                for (int i = 0; i < parameters.Length; i++)
                {
                    SpParameterInfo spParameterInfo = parameters[i];
                    RowValues row = parameterMapper.ToRow(spParameterInfo);
                    for (int k = 0; k < queryParameterCollection.Size(); k++)
                    {
                        queryParameterCollection.Get(k).SetValue(row.GetValue(k));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), queryParameterCollection, 0);
                }
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // Rollback discards every parameter row inserted by this call before the exception
                // is rethrown.
                this.writeConnection.RollbackTransaction();
                throw ex;
            }
        }

        public IndexInfo[] GetIndexes(string catalog, string schema, string table)
        {
            IndexInfo[] result;
            // There is no status row for indexes, so an existing but empty columns table already
            // reads as a miss here.
            if (!this.ColumnsTableExists())
            {
                result = null;
            }
            else
            {
                IndexMapper indexMapper = new IndexMapper();
                SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
                sqlSelectStatement.SetColumns(MetadataStorage.ToSelectColumns(indexMapper.GetColumns()));
                // Element type Index separates index rows from the column and parameter rows in
                // the shared columns table.
                sqlSelectStatement.SetCriteria(MetadataStorage.BuildAndCriteria(new string[]
                {
                    IndexMapper.CatalogNameColumn.Name,
                    IndexMapper.SchemaNameColumn.Name,
                    IndexMapper.TableNameColumn.Name,
                    IndexMapper.ElementTypeColumn.Name
                }, new string[]
                {
                    catalog,
                    schema,
                    table,
                    "Index"
                }));
                sqlSelectStatement.SetTable(new SqlTable(ColumnsTable));
                IResultSet resultSet = null;
                try
                {
                    resultSet = this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
                    // ReadIndexes maps each row in result order and returns null when nothing
                    // matches.
                    result = this.ReadIndexes(resultSet, indexMapper);
                }
                finally
                {
                    if (resultSet != null)
                    {
                        resultSet.Close();
                    }
                }
            }
            return result;
        }

        public void SaveIndexes(string catalog, string schema, string table, IndexInfo[] indexes)
        {
            // The columns table is created if missing, before the transaction opens.
            if (!this.ColumnsTableExists())
            {
                this.CreateColumnsTable();
            }
            try
            {
                this.writeConnection.BeginTransaction();
                IndexMapper indexMapper = new IndexMapper();
                FieldDescriptor[] descriptors = indexMapper.GetColumns();
                SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
                QueryParameterCollection queryParameterCollection = new QueryParameterCollection();
                for (int i = 0; i < descriptors.Length; i++)
                {
                    sqlCollection.Add(new SqlGeneralColumn(descriptors[i].Name, new SqlValueExpression("p" + i, null)));
                    queryParameterCollection.Add(new QueryParameter("p" + i, null));
                }
                SqlInsertStatement sqlInsertStatement = new SqlInsertStatement(null);
                sqlInsertStatement.SetTable(new SqlTable(ColumnsTable));
                sqlInsertStatement.SetColumns(sqlCollection);
                // One insert per IndexInfo, with values taken in IndexMapper.GetColumns order.
                for (int i = 0; i < indexes.Length; i++)
                {
                    IndexInfo indexInfo = indexes[i];
                    RowValues row = indexMapper.ToRow(indexInfo);
                    for (int k = 0; k < queryParameterCollection.Size(); k++)
                    {
                        queryParameterCollection.Get(k).SetValue(row.GetValue(k));
                    }
                    this.writeConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlInsertStatement), 1)), queryParameterCollection, 0);
                }
                this.writeConnection.CommitTransaction();
            }
            catch (System.Exception ex)
            {
                // Rollback removes every index row of this call, and the exception is then
                // rethrown unwrapped.
                this.writeConnection.RollbackTransaction();
                throw ex;
            }
        }

        /// <summary>
        /// Both results include every flag in AllFlagsMask. CacheEnabledFlag is added only when the
        /// read connection is an ExtendedConnection.
        /// </summary>
        public long GetCapabilities()
        {
            long result;
            if (this.readConnection is ExtendedConnection)
            {
                result = CacheOptions.AllFlagsMask | CacheOptions.CacheEnabledFlag;
            }
            else
            {
                result = CacheOptions.AllFlagsMask;
            }
            return result;
        }

        /// <summary>
        /// Has no effect on any state. No Get or Save method depends on it being called first.
        /// </summary>
        public void Prepare(MetadataRequest context, string catalog, string schema, string table)
        {
        }

        /// <summary>
        /// Returns true only when status rows holding "F" cover the request. A list saved for all
        /// table types has a status row without a type and covers any request; otherwise each
        /// requested type needs a row of its own. No row, or any error while reading, yields false,
        /// so the caller treats the list as not cached.
        /// </summary>
        private bool IsCached(string catalog, string schema, string elementType, string[] tableTypes)
        {
            // A null array and an empty array both mean all types.
            bool allTypes = tableTypes == null || tableTypes.Length == 0;
            // The call with null first looks for a typeless "F" row that covers every type. It
            // cannot recurse again, because allTypes is true inside it.
            if (!allTypes && IsCached(catalog, schema, elementType, null))
            {
                return true;
            }
            // QueryStatus runs outside the try, so a failure executing the status query propagates
            // to the caller instead of yielding false.
            IResultSet resultSet = this.QueryStatus(catalog, schema, elementType, tableTypes);
            bool result;
            try
            {
                WrappedList<string> cachedTypes = new WrappedList<string>();
                while (resultSet.Next())
                {
                    // Column 1 is the table type and column 0 is the status, matching the select
                    // order in QueryStatus.
                    string tableType = (string)resultSet.GetValue(1);
                    // An all-types check counts only rows without a type, and a typed check counts
                    // only rows with one, so a typeless row never enters the per-type comparison
                    // below.
                    if (DataConvert.EqualsIgnoreCase("F", (string)resultSet.GetValue(0)) && (tableType == null) == allTypes)
                    {
                        cachedTypes.Add(tableType);
                    }
                }
                // Example: request {"T1","T2"} with rows "F"/T1 and "F"/t2 gives cachedTypes
                // {T1,t2}. The case-insensitive search finds both, so the result is true. With
                // only a T1 row, T2 is missing and the result is false.
                result = cachedTypes.GetItemCount() > 0;
                for (int i = 0; !allTypes && i < tableTypes.Length; i++)
                {
                    result = result && DataConvert.IndexOfIgnoreCase(cachedTypes.ToTypedArray(typeof(string)), tableTypes[i]) > -1;
                }
                // Returning inside the try still runs the finally block, so the result set is
                // closed on every path.
                return result;
            }
            catch (System.Exception)
            {
                // ignored
            }
            finally
            {
                if (resultSet != null)
                {
                    resultSet.Close();
                }
            }
            // Reached only when reading or comparing threw, because the try block otherwise
            // returns.
            result = false;
            return result;
        }
      
        /// <summary>
        /// Selects the status and table type columns for the element type. A null catalog or schema
        /// adds no condition for it. For tables, it adds an OR over the requested types, for example
        /// types {"T1","T2"} give (catalog and schema and element type) AND (TableType = 'T1' OR
        /// TableType = 'T2').
        /// </summary>
        private IResultSet QueryStatus(string catalog, string schema, string elementType, string[] tableTypes)
        {
            SqlSelectStatement sqlSelectStatement = new SqlSelectStatement(null);
            SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
            sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.StatusColumn.Name));
            sqlCollection.Add(new SqlGeneralColumn(TableSummaryColumns.TableTypeColumn.Name));
            SqlConditionNode whereConditions = MetadataStorage.BuildAndCriteria(new string[]
            {
                TableSummaryColumns.CatalogColumn.Name,
                TableSummaryColumns.SchemaColumn.Name,
                TableSummaryColumns.ElementTypeColumn.Name
            }, new string[]
            {
                catalog,
                schema,
                elementType
            });
            // String == compares content in C#. Element types other than Table ignore tableTypes
            // entirely.
            if (elementType == "Table")
            {
                if (tableTypes != null && tableTypes.Length > 0)
                {
                    WrappedList<string> tableTypeColumns = new WrappedList<string>();
                    int typeCount = tableTypes.Length;
                    for (int i = 0; i < typeCount; i++)
                    {
                        // Each requested type is paired with the literal column name "TableType",
                        // so BuildCriteria builds one equality per non-null type.
                        tableTypeColumns.Add("TableType");
                    }
                    SqlConditionNode typeCondition = MetadataStorage.BuildCriteria(tableTypeColumns.ToTypedArray(typeof(string)), tableTypes, SqlLogicalOperator.Or);
                    whereConditions = new SqlCondition(whereConditions, SqlLogicalOperator.And, typeCondition);
                }
            }
            sqlSelectStatement.SetColumns(sqlCollection);
            sqlSelectStatement.SetTable(new SqlTable(MetadataStorage.StatusTable));
            sqlSelectStatement.SetCriteria(whereConditions);
            // The caller owns the returned result set and must close it, as IsCached does in its
            // finally block.
            return this.readConnection.ExecuteQuery(this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlSelectStatement), 1)), null, 0);
        }

        /// <summary>
        /// Maps every row in result-set order. An empty result, or any exception from Next or the
        /// mapper, returns null. The caller closes the result set.
        /// </summary>
        private CatalogInfo[] ReadCatalogs(IResultSet resultSet, MetaMapper<CatalogInfo> mapper)
        {
            try
            {
                WrappedList<CatalogInfo> list = new WrappedList<CatalogInfo>();
                while (resultSet.Next())
                {
                    CatalogInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(CatalogInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Same pattern as ReadCatalogs: mapped rows in order, and null for no rows or any error.
        /// </summary>
        private SchemaInfo[] ReadSchemas(IResultSet resultSet, MetaMapper<SchemaInfo> mapper)
        {
            try
            {
                WrappedList<SchemaInfo> list = new WrappedList<SchemaInfo>();
                while (resultSet.Next())
                {
                    SchemaInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(SchemaInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Collects mapped tables in result order, and returns null rather than an empty array when
        /// nothing matched or reading failed.
        /// </summary>
        private TableInfo[] ReadTables(IResultSet resultSet, MetaMapper<TableInfo> mapper)
        {
            try
            {
                WrappedList<TableInfo> list = new WrappedList<TableInfo>();
                while (resultSet.Next())
                {
                    TableInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(TableInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Collects mapped procedures, with null standing for both no rows and a read error.
        /// </summary>
        private SpInfo[] ReadProcedures(IResultSet resultSet, MetaMapper<SpInfo> mapper)
        {
            try
            {
                WrappedList<SpInfo> list = new WrappedList<SpInfo>();
                while (resultSet.Next())
                {
                    SpInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(SpInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Collects mapped columns, and returns null when the result is empty or a row fails to
        /// map.
        /// </summary>
        private ColumnInfo[] ReadColumns(IResultSet resultSet, MetaMapper<ColumnInfo> mapper)
        {
            try
            {
                WrappedList<ColumnInfo> list = new WrappedList<ColumnInfo>();
                while (resultSet.Next())
                {
                    ColumnInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(ColumnInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Collects mapped indexes in result order, and returns null on an empty result or any
        /// error.
        /// </summary>
        private IndexInfo[] ReadIndexes(IResultSet resultSet, MetaMapper<IndexInfo> mapper)
        {
            try
            {
                WrappedList<IndexInfo> list = new WrappedList<IndexInfo>();
                while (resultSet.Next())
                {
                    IndexInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(IndexInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Collects mapped procedure parameters, with null for no rows or any failure while
        /// reading.
        /// </summary>
        private SpParameterInfo[] ReadProcedureParameters(IResultSet resultSet, MetaMapper<SpParameterInfo> mapper)
        {
            try
            {
                WrappedList<SpParameterInfo> list = new WrappedList<SpParameterInfo>();
                while (resultSet.Next())
                {
                    SpParameterInfo item = mapper.FromResultSet(resultSet);
                    list.Add(item);
                }
                
                if (list.GetItemCount() > 0)
                {
                    return list.ToTypedArray(typeof(SpParameterInfo));
                }
            }
            catch (System.Exception)
            {
                // ignored
            }
            return null;
        }

        /// <summary>
        /// Tests existence by asking readConnection for the table's columns. Null, an empty array
        /// or an exception all count as missing.
        /// </summary>
        private bool StatusTableExists()
        {
            try
            {
                ColumnInfo[] columns = this.readConnection.GetColumns(null, null, MetadataStorage.StatusTable);
                if (columns != null && columns.Length != 0)
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Builds one column definition per TableSummaryColumns entry, with its type from
        /// SqlUtilities.GetSqlType and its size as text, then runs the create on writeConnection.
        /// </summary>
        private void CreateStatusTable()
        {
            SqlCreateTableStatement sqlCreateTableStatement = new SqlCreateTableStatement(null);
            SqlCollection<SqlColumnDefinition> sqlCollection = new SqlCollection<SqlColumnDefinition>();
            FieldDescriptor[] columns = TableSummaryColumns.Columns;
            for (int i = 0; i < columns.Length; i++)
            {
                FieldDescriptor column = columns[i];
                SqlColumnDefinition sqlColumnDefinition = new SqlColumnDefinition();
                sqlColumnDefinition.ColumnName = column.Name;
                sqlColumnDefinition.DataType = SqlUtilities.GetSqlType(column.DataType);
                // The size becomes text by concatenation, so a size of 50 becomes "50".
                sqlColumnDefinition.ColumnSize = "" + column.Size;
                sqlCollection.Add(sqlColumnDefinition);
            }
            sqlCreateTableStatement.SetTable(new SqlTable(MetadataStorage.StatusTable));
            sqlCreateTableStatement.SetColumnDefinition(sqlCollection);
            IDataStatement dataStatement = null;
            try
            {
                dataStatement = this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlCreateTableStatement), 1));
                this.writeConnection.ExecuteQuery(dataStatement, null, 0);
            }
            finally
            {
                if (dataStatement != null)
                {
                    // The statement is closed whether or not the create succeeded, and any
                    // exception still propagates to the Save method.
                    dataStatement.Close();
                }
            }
        }

        /// <summary>
        /// Same existence test as for the status table, applied to the objects table through
        /// readConnection.
        /// </summary>
        private bool ObjectsTableExists()
        {
            try
            {
                ColumnInfo[] columns = this.readConnection.GetColumns(null, null, MetadataStorage.ObjectsTable);
                if (columns != null && columns.Length != 0)
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Defines the objects table from DatabaseInfoColumns, one definition per entry, in that
        /// order.
        /// </summary>
        private void CreateObjectsTable()
        {
            SqlCreateTableStatement sqlCreateTableStatement = new SqlCreateTableStatement(null);
            SqlCollection<SqlColumnDefinition> sqlCollection = new SqlCollection<SqlColumnDefinition>();
            FieldDescriptor[] columns = DatabaseInfoColumns.Columns;
            for (int i = 0; i < columns.Length; i++)
            {
                FieldDescriptor column = columns[i];
                SqlColumnDefinition sqlColumnDefinition = new SqlColumnDefinition();
                sqlColumnDefinition.ColumnName = column.Name;
                sqlColumnDefinition.DataType = SqlUtilities.GetSqlType(column.DataType);
                sqlColumnDefinition.ColumnSize = "" + column.Size;
                sqlCollection.Add(sqlColumnDefinition);
            }
            sqlCreateTableStatement.SetTable(new SqlTable(ObjectsTable));
            sqlCreateTableStatement.SetColumnDefinition(sqlCollection);
            IDataStatement dataStatement = null;
            try
            {
                dataStatement = this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlCreateTableStatement), 1));
                this.writeConnection.ExecuteQuery(dataStatement, null, 0);
            }
            finally
            {
                if (dataStatement != null)
                {
                    // Closed on every path, and a create failure still reaches the calling Save
                    // method.
                    dataStatement.Close();
                }
            }
        }

        /// <summary>
        /// Same existence test, applied to the table shared by columns, indexes and procedure
        /// parameters.
        /// </summary>
        private bool ColumnsTableExists()
        {
            try
            {
                ColumnInfo[] columns = this.readConnection.GetColumns(null, null, MetadataStorage.ColumnsTable);
                if (columns != null && columns.Length != 0)
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Defines the columns table from ColumnDetailColumns, one definition per entry, and
        /// creates it on writeConnection.
        /// </summary>
        private void CreateColumnsTable()
        {
            SqlCreateTableStatement sqlCreateTableStatement = new SqlCreateTableStatement(null);
            SqlCollection<SqlColumnDefinition> sqlCollection = new SqlCollection<SqlColumnDefinition>();
            FieldDescriptor[] columns = ColumnDetailColumns.Columns;
            for (int i = 0; i < columns.Length; i++)
            {
                FieldDescriptor column = columns[i];
                SqlColumnDefinition sqlColumnDefinition = new SqlColumnDefinition();
                sqlColumnDefinition.ColumnName = column.Name;
                sqlColumnDefinition.DataType = SqlUtilities.GetSqlType(column.DataType);
                sqlColumnDefinition.ColumnSize = "" + column.Size;
                sqlCollection.Add(sqlColumnDefinition);
            }
            sqlCreateTableStatement.SetTable(new SqlTable(MetadataStorage.ColumnsTable));
            sqlCreateTableStatement.SetColumnDefinition(sqlCollection);
            IDataStatement dataStatement = null;
            try
            {
                dataStatement = this.dataAccess.CreateStatement(new SQLQuery(new SqlParser(sqlCreateTableStatement), 1));
                this.writeConnection.ExecuteQuery(dataStatement, null, 0);
            }
            finally
            {
                if (dataStatement != null)
                {
                    dataStatement.Close();
                }
            }
        }

        /// <summary>
        /// Because autoCommit doubles as the connected marker, Connect runs at most once per
        /// instance. If Connect or GetAutoCommit throws, autoCommit stays null and the next call
        /// tries again.
        /// </summary>
        private void EnsureConnected()
        {
            if (!this.autoCommit.HasValue)
            {
                this.writeConnection.Connect();
                this.autoCommit = this.writeConnection.GetAutoCommit();
            }
        }

        /// <summary>
        /// Null or empty input gives an empty collection, never null. Otherwise the result holds
        /// one plain column per descriptor, in order.
        /// </summary>
        private static SqlCollection<SqlColumn> ToSelectColumns(FieldDescriptor[] columns)
        {
            SqlCollection<SqlColumn> sqlCollection = new SqlCollection<SqlColumn>();
            SqlCollection<SqlColumn> result;
            if (columns == null || columns.Length == 0)
            {
                result = sqlCollection;
            }
            else
            {
                FieldDescriptor[] descriptors = columns;
                for (int i = 0; i < descriptors.Length; i++)
                {
                    FieldDescriptor column = descriptors[i];
                    sqlCollection.Add(new SqlGeneralColumn(column.Name));
                }
                result = sqlCollection;
            }
            return result;
        }

        /// <summary>
        /// Joins every non-null value's equality with AND.
        /// </summary>
        private static SqlConditionNode BuildAndCriteria(string[] columns, string[] values)
        {
            return MetadataStorage.BuildCriteria(columns, values, SqlLogicalOperator.And);
        }

        /// <summary>
        /// Pairs columns[i] with values[i] and skips null values, so columns must be at least as
        /// long as values. For example, columns {Cat,Sch,El} with values {null,"s1","Table"} give
        /// Sch = 's1' AND El = 'Table'. Null or empty values return null.
        /// </summary>
        private static SqlConditionNode BuildCriteria(string[] columns, string[] values, SqlLogicalOperator op)
        {
            SqlConditionNode result;
            if (values == null || values.Length == 0)
            {
                result = null;
            }
            else
            {
                WrappedList<SqlConditionNode> conditions = new WrappedList<SqlConditionNode>();
                for (int i = 0; i < values.Length; i++)
                {
                    string value = values[i];
                    string column = columns[i];
                    if (value != null)
                    {               
                        // Values are embedded as string value expressions rather than bound
                        // parameters.
                        conditions.Add(new SqlCriteria(new SqlGeneralColumn(column), ComparisonType.EQUAL, new SqlValueExpression(SqlValueType.STRING, value)));
                    }
                }
                result = SqlUtilities.JoinConditions(conditions, op);
            }
            return result;
        }

        /// <summary>
        /// The status table holds one row per saved list, keyed by catalog, schema, element type
        /// and, for tables, table type.
        /// </summary>
        private static readonly string StatusTable = "sys_metadata_status";

        /// <summary>
        /// The objects table is shared by catalog, schema, table and procedure rows, which are told
        /// apart by element type.
        /// </summary>
        private static readonly string ObjectsTable = "sys_metadata_objects";

        /// <summary>
        /// The columns table is shared by column, index and procedure parameter rows.
        /// </summary>
        private static readonly string ColumnsTable = "sys_metadata_columns";
    }
}
