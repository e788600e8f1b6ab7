/*
 * Turns a parsed SQL statement object into an executable command and implements the
 * procedure-style commands that a CALL statement can reach. CommandFactory tests the statement's
 * runtime type and, for SELECTs, its shape and options, then picks a command class; CALLs are
 * routed by procedure name. Those procedures read positional parameters from the statement and
 * either hand a built request to another command or build their result themselves. EvalCursor
 * issues its command request once and caches the reply. ResultInfoWriter matches error rows by
 * their index text to fill a LastResultInfo pseudo table or an exception array, and CollectErrors
 * produces those error rows. CommandFactoryBasic accepts fewer statement kinds and throws for the
 * rest.
 */
using System;
using EvdeFen.Sql;

namespace App.Serialization
{

    /* execution block -- start */
    sealed class GetDocumentProcedure : IDataCommand
    {
        protected internal GetDocumentProcedure(IDataConnection connection, DataContext executor, SqlStatement statement, QueryParameterCollection parameters) :
            base(connection, executor, statement, parameters)
        {
        }
        // override
        protected internal override IResultSet Execute()
        {
            // The first CALL parameter names the collection; it is put in a one-item list because
            // DocumentSearchRequest is built from a collection list.
            WrappedList<String> colList = new WrappedList<String>();
            SqlValueExpression param1 = Statement.GetParameterList().Get(0);
            // "" is the default text passed to GetValueAsString.
            string tmpStr = param1.Evaluate().GetValueAsString("");

            colList.Add(tmpStr); // the collection containing the query's result


            SqlValueExpression param2 = Statement.GetParameterList().Get(1);
            SqlValueExpression param3 = Statement.GetParameterList().Get(2);
            // The second and third parameters go to the request as text, each with "{}", an empty
            // JSON object, as its default.
            ApiRequest queryCmd = new DocumentSearchRequest(colList, param2.Evaluate().GetValueAsString("{}"), param3.Evaluate().GetValueAsString("{}"));

            IDataCommand command = new ApiRequestCommand(Connection, this.Context, queryCmd);

            // Execution is delegated to ApiRequestCommand, and its result set is returned
            // unchanged.
            IResultSet result = command.Execute();

            return result;
        }
    }

    sealed class SearchDocumentProcedure : IDataCommand
    {
        protected internal SearchDocumentProcedure(IDataConnection connection, DataContext executor, SqlStatement statement, QueryParameterCollection parameters) :
            base(connection, executor, statement, parameters)
        {
        }
        // override
        protected internal override IResultSet Execute()
        {
            // Builds a SELECT in code instead of parsing SQL text: the table comes from the first
            // parameter, the single column is DOCUMENT and the filter is on _id.
            SqlSelectStatement selectStmt = new SqlSelectStatement(null);

            SqlValueExpression param1 = Statement.GetParameterList().Get(0);
            string tmpStr = param1.Evaluate().GetValueAsString("");
          
            selectStmt.SetTable(new SqlTable(tmpStr)); //table

            
            SqlCollection<SqlExpression> expCol = new SqlCollection<SqlExpression>();
            // The wildcard is the only argument of the DOCUMENT formula column, so the built query
            // returns one column named and aliased DOCUMENT.
            expCol.Add(new SqlWildcardColumn());
            SqlFormulaColumn colObject = new SqlFormulaColumn("DOCUMENT", "DOCUMENT", expCol);
            SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
            columns.Add(colObject);
            selectStmt.SetColumns(columns);

            //set condition
            SqlValueExpression param2 = Statement.GetParameterList().Get(1);

            // The second parameter expression is used as the right-hand side as it stands, without
            // calling Evaluate, so `_id = <param2>` is compared by the select command.
            SqlConditionNode conditionNode = new SqlCriteria(new SqlGeneralColumn("_id"),
                ComparisonType.EQUAL, param2);
            selectStmt.SetCriteria(conditionNode);
            //declare and initialize execute command
            
            IDataCommand command = new ViewSelectCommand(Connection, this.Context, selectStmt, new QueryParameterCollection());

            // An empty parameter collection is passed because the criteria already holds the
            // value.
            IResultSet result = command.Execute();

            return result;
        }
    }

    sealed class EvalProcedure : IDataCommand
    {
        internal static char[] Separators;
        protected internal EvalProcedure(IDataConnection connection, DataContext executor, SqlStatement statement, QueryParameterCollection parameters) :
            base(connection, executor, statement, parameters)
        {
        }
        // override
        protected internal override IResultSet Execute()
        {
            // The query builder is created and built from the CALL statement before the cursor is
            // made, because the cursor reads the query and projection from it.
            QueryBuilder = new EvalQueryBuilder(Connection, Options);
            QueryBuilder.Build(Statement);
            EvalProcedure.EvalCursor cursor = new EvalProcedure.EvalCursor(this.Context, QueryBuilder, DatabaseName);
            // The metadata provider derives the result columns from the cursor's reply, under the
            // table name "EVAL".
            DataTypeMapper mapper = new DefaultMetadataProvider(this.Context, Connection.GetCatalogName());
            mapper.SetSource(cursor);
            ColumnInfo[] infos = mapper.GetColumns(DatabaseName, "EVAL");
            MetadataRow doc = RowFactory.Create();
            // ReadRows always returns a one-item list and caches it, so index 0 is the reply
            // document and the command is sent at most once for this cursor.
            BsonElement document = cursor.ReadRows().GetItemAt(0);
            object[] valueArray = new object[infos.Length];
            for (int i = 0; i < infos.Length; i++)
            {
                ColumnInfo info = infos[i];
                // Each column name is turned into a field path so nested values in the reply can
                // be found.
                FieldSpec column = FieldSpec.Parse(info.GetColumnName(), info.GetColumnName(), ",", Options.ColumnDelimiters[0]);
                // Index i ties the field to slot i of valueArray, which is read back two lines
                // below.
                column.Index = i;
                ValueAssigner.AssignValue(valueArray, document, column, Options.FlattenObjects, Options.FlattenArrays);
                String key = DataConvert.EscapeIdentifier(info.GetColumnName());
                // A null value stays null; other values are turned into text with the invariant
                // culture, so 1.5 becomes "1.5" on any locale.
                doc.SetString(key, valueArray[i] == null ? null : Convert.ToString(valueArray[i], System.Globalization.CultureInfo.InvariantCulture));
            }
            // The result is a single-row table using the derived column infos.
            ResultTable table = new ResultTable(infos);
            table.Rows.Add(doc);
            IResultSet resultSet = new TableResultSet(table);
            return resultSet;
        }

        /// <summary>
        /// Lazily sends one command request and exposes its reply as a one-row list; MoveNext and
        /// GetCurrent step through that list.
        /// </summary>
        internal sealed class EvalCursor : ColumnQueryBase
        {
            private readonly DataContext context;
            private readonly IQueryBuilder queryBuilder;
            private readonly string databaseName;
            /// <summary>
            /// Created on the first MoveNext call; GetCurrent needs MoveNext to have run first.
            /// </summary>
            private ListCursor cursor;
            /// <summary>
            /// Cached reply rows; null until ReadRows has sent the request.
            /// </summary>
            private WrappedList<BsonElement> rows;

            public EvalCursor(DataContext context_, IQueryBuilder queryBuilder_, string databaseName_)
            {
                context = context_;
                queryBuilder = queryBuilder_;
                databaseName = databaseName_;
            }

            public WrappedList<BsonElement> ReadRows()
            {
                // Returning the cached list keeps later calls from sending the command again.
                if (rows != null)
                {
                    return rows;
                }

                // The request id is used both to encode the request and to match the reply in
                // Exchange.
                int requestId = context.NextRequestId();
                // The query and projection come from the builder, addressed to the database's
                // command collection.
                byte[] buffer = WireProtocol.Encode(requestId, databaseName, WireProtocol.CommandCollection, queryBuilder.GetQuery(), queryBuilder.GetProjection(), 0, -1, false);
                // The request is logged only when LogLevel is 3 or higher.
                if (context.GetOptions().LogLevel >= 3)
                {
                    context.LogRequest(requestId, databaseName, WireProtocol.CommandCollection, false, 0, -1);
                }
                BsonElement document = context.Exchange(requestId, buffer);
                BsonElement ok = ValueAssigner.FindNodeFor(document, FieldSpec.Create("ok", "ok"));
                // The reply's ok value is read as text and parsed as a double; 0 means the server
                // rejected the command, and its errmsg becomes a DataException.
                if (double.Parse(string.Concat(ok.Value)) == 0d)
                {
                    BsonElement errmsg = ValueAssigner.FindNodeFor(document, FieldSpec.Create("errmsg", "errmsg"));
                    throw new DataException("EvalSimpleRS", string.Concat(errmsg.Value));
                }
                BsonElement retval = ValueAssigner.FindNodeFor(document, FieldSpec.Create("retval", "retval"));
                // A retval that already has type code 3 becomes the row itself after its name is
                // cleared. Any other value is made the single child of a new element with type
                // code 3, so the row is always of that type.
                if (retval.TypeCode == 3)
                {
                    retval.Name = null;
                }
                else
                {
                    BsonElement wrapper = new BsonElement();
                    wrapper.TypeCode = 3;
                    wrapper.AddChild(retval);
                    retval = wrapper;
                }
                rows = new WrappedList<BsonElement>();
                rows.Add(retval);
                return rows;
            }

            public bool MoveNext()
            {
                // The list cursor is created on first use, so the first MoveNext triggers
                // ReadRows.
                if (null == cursor)
                {
                    cursor = new ListCursor(ReadRows());
                }
                return cursor.MoveNext();
            }

            public BsonElement GetCurrent()
            {
                return cursor.GetCurrent();
            }
        }
    }

    sealed class FindCursorCommand : IDataCommand
    {
        public FindCursorCommand(IDataConnection connection, DataContext executor, SqlStatement statement, QueryParameterCollection parameters) :
            base(connection, executor, statement, parameters)
        {
        }
        // override
        protected internal override IResultSet Execute()
        {
            // The wire query and projection come from the statement, and the request takes its
            // batch size from the options.
            QueryBuilder = new WireQueryBuilder(Connection, Options);
            QueryBuilder.Build(Statement);
            Request = new QueryRequest(DatabaseName, Statement.GetTableName(), Options.BatchSize);
            Request.Query = QueryBuilder.GetQuery();
            Request.Projection = QueryBuilder.GetProjection();
            Request.Limit = -1;
            // Column metadata comes from the cursor metadata provider for this statement.
            ColumnProvider = new CursorMetadataProvider(Connection, this.Context, Connection.GetCatalogName());
            ColumnInfo[] infos = ColumnProvider.GetColumnsForStatement(DatabaseName, Statement);
            // Four status fields come first in each row. The statement's columns follow them, so
            // column 0 gets index 4, column 1 gets index 5, and so on.
            FieldSpec[] statusFields = FieldSpec.CreateMany("ok, code, errmsg, cursor.id", "ok, code, errmsg, cursor.id");
            // Rows of the first reply are read from cursor.firstBatch, and rows of later replies
            // from cursor.nextBatch.
            FieldSpec firstBatch = FieldSpec.Create("cursor.firstBatch", "cursor.firstBatch");
            FieldSpec nextBatch = FieldSpec.Create("cursor.nextBatch", "cursor.nextBatch");
            FieldSpec[] fields = new FieldSpec[Statement.GetColumns().Size()];
            for (int i = 0; i < Statement.GetColumns().Size(); i++)
            {
                SqlColumn column = Statement.GetColumns().Get(i);
                // Cursors.Field turns each SELECT column into a field path using the options.
                FieldSpec field = Cursors.Field(column, Options);
                field.Index = i + statusFields.Length;
                fields[i] = field;
            }
            IDocumentQuery firstQuery = new DocumentQuery(Options, firstBatch, fields, statusFields);
            IDocumentQuery nextQuery = new DocumentQuery(Options, nextBatch, fields, statusFields);
            // statusFields.Length - 1 is 3 here, the position of cursor.id. It is passed to the
            // reader along with the count 4 for the status columns.
            IResultSet result = new CursorResultSet(infos, new ResponseReader(this.Context, Request, firstQuery, nextQuery, statusFields.Length - 1), statusFields.Length, Parameters, Options);
            return result;
        }
    }

    sealed class FindCursorSimpleCommand : IDataCommand
    {
        public FindCursorSimpleCommand(IDataConnection connection, DataContext executor, SqlStatement statement, QueryParameterCollection parameters) :
            base(connection, executor, statement, parameters)
        {
        }
        // override
        protected internal override IResultSet Execute()
        {
            // Same as FindCursorCommand, except that only the first batch is read, through
            // SingleBatchReader, and columns come from the simple cursor metadata provider.
            QueryBuilder = new WireQueryBuilder(Connection, Options);
            QueryBuilder.Build(Statement);
            Request = new QueryRequest(DatabaseName, Statement.GetTableName(), Options.BatchSize);
            Request.Query = QueryBuilder.GetQuery();
            Request.Projection = QueryBuilder.GetProjection();
            Request.Limit = -1;
            ColumnProvider = new SimpleCursorMetadataProvider(Connection, this.Context, Connection.GetCatalogName());
            ColumnInfo[] infos = ColumnProvider.GetColumnsForStatement(DatabaseName, Statement);
            FieldSpec[] statusFields = FieldSpec.CreateMany("ok, code, errmsg, cursor.id", "ok, code, errmsg, cursor.id");
            FieldSpec firstBatch = FieldSpec.Create("cursor.firstBatch", "cursor.firstBatch");
            FieldSpec[] fields = new FieldSpec[Statement.GetColumns().Size()];
            for (int i = 0; i < Statement.GetColumns().Size(); i++)
            {
                SqlColumn column = Statement.GetColumns().Get(i);
                // The field path is parsed from the column name and alias, using the first
                // configured column delimiter.
                FieldSpec field = FieldSpec.Parse(column.GetColumnName(), column.GetAlias(), ",", Options.ColumnDelimiters[0]);
                field.Index = i + statusFields.Length;
                fields[i] = field;
            }
            IDocumentQuery firstQuery = new DocumentQuery(Options, firstBatch, fields, statusFields);
            IResultSet result = new CursorResultSet(infos, new SingleBatchReader(this.Context, Request, firstQuery, statusFields.Length - 1), statusFields.Length, Parameters, Options);
            return result;
        }
    }

    sealed class CreateSchemaProcedure : IDataCommand
    {
        /// <summary>
        /// Column infos for the schema; filled on the first Execute and reused on later calls.
        /// </summary>
        private ColumnInfo[] columns;
        private string schemaName = null;
        private string collectionName = "";
        private string fileName = "";

        public CreateSchemaProcedure(IDataConnection connection, DataContext executor, SqlStatement statement, QueryParameterCollection parameters) :
            base(connection, executor, statement, parameters)
        {
            // Parameter positions depend on the count. With four or more, index 0 is skipped and 1
            // to 3 are schema, collection and file. With three, 0 to 2 are used. With two, the
            // schema is the default database. With fewer, the schema stays null, and the
            // collection and file stay "".
            if (base.Statement.GetParameterList().Size() > 3)
            {
                schemaName = base.Statement.GetParameterList().Get(1).Evaluate().GetValueAsString("");
                collectionName = base.Statement.GetParameterList().Get(2).Evaluate().GetValueAsString("");
                fileName = base.Statement.GetParameterList().Get(3).Evaluate().GetValueAsString("");
            }
            else if (base.Statement.GetParameterList().Size() > 2)
            {
                schemaName = base.Statement.GetParameterList().Get(0).Evaluate().GetValueAsString("");
                collectionName = base.Statement.GetParameterList().Get(1).Evaluate().GetValueAsString("");
                fileName = base.Statement.GetParameterList().Get(2).Evaluate().GetValueAsString("");
            }
            else if (base.Statement.GetParameterList().Size() > 1)
            {
                schemaName = Options.DefaultDatabase;
                collectionName = base.Statement.GetParameterList().Get(0).Evaluate().GetValueAsString("");
                fileName = base.Statement.GetParameterList().Get(1).Evaluate().GetValueAsString("");
            }
        }
        // override
        protected internal override IResultSet Execute()
        {
            // A null or empty schema falls back to the default database.
            if (DataConvert.IsNullOrEmpty(schemaName))
            {
                schemaName = Options.DefaultDatabase;
            }
            TableLookup lookup = null;
            bool exists = false;
            // Metadata source order: a TableLookup match comes first. Failing that,
            // MetadataProvider2 is used for a table that exists, and DefaultMetadataProvider for
            // one that does not.
            if (columns == null)
            {
                DataTypeMapper mapper;
                lookup = TableLookup.Find(new SqlTable(Connection.GetCatalogName(), schemaName, collectionName), Connection);
                if (lookup != null)
                {
                    mapper = new TableLookupMetadataProvider(this.Context, Connection.GetCatalogName());
                }
                else
                {
                    exists = QueryHelpers.TableExists(Connection, true, schemaName, collectionName);
                    if (exists)
                    {
                        mapper = new MetadataProvider2(this.Context, Connection.GetCatalogName());
                    }
                    else
                    {
                        mapper = new DefaultMetadataProvider(this.Context, Connection.GetCatalogName());
                    }
                }
                columns = mapper.GetColumns(schemaName, collectionName);
            }

            TextBuilder script = new TextBuilder();
            // Builds the schema script: an info block with one attr element per column, followed
            // by the collection and schema settings.
            script.Append("<api:script xmlns:api=\"http://schema-ns.example/ns?v1\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:other=\"http://schema-ns.example/ns?v1\">\n\n");
            script.Append("  <api:info title=\"" + DataConvert.EscapeXml(collectionName, false, true) + "\" desc=\"" + Description + "\">\n");
            script.Append("    <!-- You can modify the name, type, and column size here.  The name must match the values in the api:script block below -->\n");
            foreach (ColumnInfo column in columns)
            {
                TextBuilder attr = new TextBuilder();
                string name = column.GetColumnName();
                // A dotted name such as a.b is parsed on '.' and flattened with
                // Options.NameSeparator, so the attr name has no dots.
                if (name.IndexOf('.') > -1)
                {
                    FieldSpec field = FieldSpec.Parse(name, name, ",", '.');
                    name = FieldSpec.GetFlatName(field, Options.NameSeparator);
                }
                // Names are XML-escaped, and the xs:type is mapped from the column's data type.
                attr.Append("    <attr name=\"" + DataConvert.EscapeXml(name, false, true) + "\" xs:type=\"" + ColumnInfoFactory.ToXsdType(column.GetDataType()) + "\"");
                if (column.GetIsKey())
                {
                    attr.Append(" key = \"true\"");
                }
                // Size, precision and scale are written only when positive, while readonly and
                // isNullable are always written as true or false.
                if (column.GetColumnSize() > 0)
                {
                    attr.Append(" columnsize = \"" + column.GetColumnSize() + "\"");
                }
                if (column.GetPrecision() > 0)
                {
                    attr.Append(" precision = \"" + column.GetPrecision() + "\"");
                }
                if (column.GetScale() > 0)
                {
                    attr.Append(" scale = \"" + column.GetScale() + "\"");
                }
                if (column.GetIsReadonly())
                {
                    attr.Append(" readonly = \"true\"");
                }
                else
                {
                    attr.Append(" readonly = \"false\"");
                }
                if (column.GetIsNullable())
                {
                    attr.Append(" isNullable = \"true\"");
                }
                else
                {
                    attr.Append(" isNullable = \"false\"");
                }
                if (!DataConvert.IsNullOrEmpty(column.GetDataTypeName()))
                {
                    attr.Append(" other:datasourcedatatype = \"" + column.GetDataTypeName() + "\"");
                }
                // Every column gets a bsonpath, except P_id and _index when the table came from a
                // TableLookup.
                bool writePath = lookup == null
                    || (!DataConvert.StringEquals("P_id", column.GetColumnName()) && !DataConvert.StringEquals("_index", column.GetColumnName()));
                if (writePath)
                {
                    // The stored bsonpath extra info wins over the column name. Either way, "$."
                    // is added in front, so column address.city gives "$.address.city" even though
                    // its attr name was flattened.
                    if (column.GetExtraInfo("other:bsonpath") != null)
                    {
                        attr.Append(" other:bsonpath = \"$." + DataConvert.EscapeXml(column.GetExtraInfo("other:bsonpath"), false, true) + "\"");
                    }
                    else
                    {
                        attr.Append(" other:bsonpath = \"$." + DataConvert.EscapeXml(column.GetColumnName(), false, true) + "\"");
                    }
                }
                attr.Append("/>\n");
                script.Append(attr.ToString());
            }
            script.Append("  </api:info>\n\n");
            script.Append("  <api:set attr=\"collection\" value=\"" + DataConvert.EscapeXml(collectionName, false, true) + "\"/>\n");
            script.Append("  <api:set attr=\"schema\" value=\"" + DataConvert.EscapeXml(schemaName, false, true) + "\"/>\n");
            script.Append("</api:script>");
            try
            {
                // The path is the part before the last separator, joined with the separator to
                // DataConvert.GetFileName of the name. Math.Max keeps the substring length at 0
                // when there is no separator, and then fileName is used as given.
                string separator = DataConvert.GetPathSeparator(fileName);
                int index = fileName.LastIndexOf(separator);
                string directory = TextHelper.Substring(fileName, 0, Math.Max(index, 0));
                string path = index < 0 ? fileName : directory + separator + DataConvert.GetFileName(fileName);
                // With a blank path, nothing is written, but the command still returns an empty
                // result.
                if (!DataConvert.IsBlank(path))
                {
                    DataConvert.WriteFile(script.ToString(), path);
                }
            }
            catch (Exception ex)
            {
                // Write failures are logged at level 0 and then rethrown.
                this.Context.LogMessage(DataConvert.GetExceptionMessage(ex), 0);
                throw;
            }
            // The script file is the only output; callers get an empty result set.
            IResultSet result = new EmptyResultSet();
            return result;
        }

        private static readonly string Description = "generation schema";
    }

    sealed class ResultInfoWriter
    {
        private ResultInfoWriter()
        {
        }

        /// <summary>
        /// For each inserted row, writes one LastResultInfo row. Row i counts as failed when an
        /// error row in results has the IndexKey text equal to i, for example "2" for the third
        /// row.
        /// </summary>
        public static void SetRowResults(StatementExecutor statement_, MetadataRow[] insertedRows, WrappedList<MetadataRow> results)
        {
            // The pseudo table is defined only once, so repeated calls add to the same table.
            if (!statement_.HasTable("LastResultInfo"))
            {
                ColumnInfo newCol_docKindName = new ColumnInfo("_id", DataTypeEnum.String, 2000);
                statement_.AddTable("LastResultInfo", new ColumnInfo[]
                {
                    newCol_docKindName, new ColumnInfo("Success", DataTypeEnum.String, 2000), new ColumnInfo("AffectedRows", DataTypeEnum.Integer, 4),
                    new ColumnInfo("ErrorStatusCode", DataTypeEnum.String, 2000), new ColumnInfo("ErrorDescription", DataTypeEnum.String, 2000)
                });
            }
            for (int i = 0; i < insertedRows.Length; ++i)
            {
                MetadataRow lastResult = null;
                // Every row scans the whole error list. The finally block disposes the enumerator
                // even when the loop breaks early or throws.
                ItemEnumerator<MetadataRow> enumerator = results.CreateEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        MetadataRow result = enumerator.Current;
                        String kindName = result.GetString(TableResultSet.IndexKey);
                        // there may be more than one command in one send to server.
                        if (DataConvert.StringEquals(i + "", kindName))
                        {
                            lastResult = result;
                            break;
                        }
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }

                // construct the result-it is basically a pseudo table and can use SQL statement to query it
                MetadataRow returnable = RowFactory.Create();
                // A matched error row means failure with 0 affected rows, its code and its
                // message; no match means success with 1 affected row.
                if (lastResult != null)
                {
                    returnable.SetString("Success", "false");
                    returnable.SetString("AffectedRows", "0");
                    returnable.SetString("ErrorStatusCode", lastResult.GetString(TableResultSet.CodeKey));
                    returnable.SetString("ErrorDescription", lastResult.GetString(TableResultSet.MessageKey));
                }
                else
                {
                    returnable.SetString("Success", "true");
                    returnable.SetString("AffectedRows", "1");
                }
                // _id is copied from the inserted row, so every result row can be traced back to
                // its input.
                returnable.SetString("_id", insertedRows[i].GetString("_id"));
                statement_.SetTable("LastResultInfo", returnable);
            }

        }
        /// <summary>
        /// Same matching as SetRowResults, but each row is appended as positional values.
        /// </summary>
        public static void SetRowResultsTable(StatementExecutor statement_, MetadataRow[] rows, WrappedList<MetadataRow> results)
        {
            SqlTable table = new SqlTable("LastResultInfo");
            if (!statement_.HasTable("LastResultInfo"))
            {
                ColumnInfo col_id = new ColumnInfo("_id", DataTypeEnum.String, 2000);
                ColumnInfo col_Success = new ColumnInfo("Success", DataTypeEnum.String, 2000);
                ColumnInfo col_AffectedRows = new ColumnInfo("AffectedRows", DataTypeEnum.Integer, 4);
                ColumnInfo col_code = new ColumnInfo("ErrorStatusCode", DataTypeEnum.String, 2000);
                ColumnInfo col_errmsg = new ColumnInfo("ErrorDescription", DataTypeEnum.String, 2000);

                statement_.AddTable("LastResultInfo", new ColumnInfo[] { col_id, col_Success, col_AffectedRows, col_code, col_errmsg });
            }
            for (int i = 0; i < rows.Length; ++i)
            {
                MetadataRow lastResult = null;
                ItemEnumerator<MetadataRow> enumerator = results.CreateEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        MetadataRow result = enumerator.Current;
                        String kindName = result.GetString(TableResultSet.IndexKey);
                        // there may be more than one command in one send to server.
                        if (DataConvert.StringEquals(i + "", kindName))
                        {
                            lastResult = result;
                            break;
                        }
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }

                // construct the result-it is basically a pseudo table and can use SQL statement to query it
                RowValues values = new RowValues();
                // Values must follow the column order _id, Success, AffectedRows, ErrorStatusCode,
                // ErrorDescription.
                values.Add(rows[i].GetString("_id"));
                if (lastResult != null)
                {
                    values.Add("false");
                    values.Add("0");
                    values.Add(lastResult.GetString(TableResultSet.CodeKey));
                    values.Add(lastResult.GetString(TableResultSet.MessageKey));
                }
                else
                {
                    values.Add("true");
                    values.Add("1");
                    // The two nulls keep the success row at five values, matching the five
                    // columns.
                    values.Add(null);
                    values.Add(null);
                }
                statement_.AddValues(table, values);
            }
        }

        /// <summary>
        /// Walks abnormal by index; exceptions must be at least as long. An error row whose
        /// IndexKey equals i gives exceptions[i] built from its index, code and message.
        /// </summary>
        public static void SetBatchErrors(int[] abnormal, Exception[] exceptions, WrappedList<MetadataRow> res)
        {
            for (int i = 0; i < abnormal.Length; ++i)
            {
                MetadataRow result = null;
                // When res is null, no error row can be matched, so every slot of abnormal is set
                // to 1.
                if (res != null)
                {
                    ItemEnumerator<MetadataRow> enumerator = res.CreateEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            MetadataRow returnable = enumerator.Current;
                            String kindName = returnable.GetString(TableResultSet.IndexKey);
                            if (DataConvert.StringEquals(i + "", kindName))
                            {
                                result = returnable;
                                break;
                            }
                        }
                    }
                    finally
                    {
                        if (enumerator != null)
                        {
                            enumerator.Dispose();
                        }
                    }
                }

                if (result != null)
                {
                    exceptions[i] = MessageFormatter.CreateException((Exception) null, "Error Message: index:{0}, code:{1}, errmsg: \"{2}\".", new object[] { result.GetString(TableResultSet.IndexKey), result.GetString(TableResultSet.CodeKey), result.GetString(TableResultSet.MessageKey) });
                }
                else
                {
                    // abnormal[i] is set to 1 only when no error row was found for index i; a
                    // found error leaves it unchanged.
                    abnormal[i] = 1;
                }
            }
        }

        public static void CollectErrors(IMessageLog statement_, CommandResult commmandResult, WrappedList<MetadataRow> res)
        {
            // Values 0, 1 and 2 of each entry are the index, code and message. Each entry is
            // logged at level 0 and added to res under the keys the other methods match on.
            while (commmandResult.MoveNext())
            {
                statement_.LogMessage(MessageFormatter.Format("Error Message: index:{0}, code:{1}, errmsg: \"{2}\".", new object[] { commmandResult.GetValue(0), commmandResult.GetValue(1), commmandResult.GetValue(2) }), 0);

                MetadataRow newReb = RowFactory.Create();
                // Concatenating with "" turns the values into text, and a null value becomes "".
                newReb.SetString(TableResultSet.IndexKey, "" + commmandResult.GetValue(0));
                newReb.SetString(TableResultSet.CodeKey, "" + commmandResult.GetValue(1));
                newReb.SetString(TableResultSet.MessageKey, "" + commmandResult.GetValue(2));
                res.Add(newReb);
            }
        }
    }
    /* execution block -- end */

    /* create statement -- start */
    sealed class CommandFactory : QueryCommandBase
    {
        private readonly IDataConnection connection;
        private readonly DataContext myExecutor;
        private readonly object statement;
        private readonly QueryParameterCollection parameters;
        private readonly bool recursiveEvalEnabled;
        public CommandFactory(IDataConnection connection_, DataContext executor_, Object statement_, QueryParameterCollection parameters_, bool recursiveEvalEnabled_)
        {
            this.connection = connection_;
            this.myExecutor = executor_;
            this.statement = statement_;
            this.parameters = parameters_;
            this.recursiveEvalEnabled = recursiveEvalEnabled_;
        }

        /// <summary>
        /// Returns null for any statement type or CALL name not handled below; only the SELECT
        /// branch checks condition types first.
        /// </summary>
        public IDataCommand CreateCommand()
        {
            IDataCommand result = null;
            // SELECT
            if (statement is SqlQueryStatement)
            {
                SqlQueryStatement selectStmt = (SqlQueryStatement)statement;
                // Column metadata for the SELECT's resolved schema and table is loaded so the
                // validator can check condition types before any command is chosen.
                ColumnTable dbTree_ = MetadataProvider.GetColumnTable(connection, null, QueryHelpers.ResolveSchema(selectStmt.GetTable(), myExecutor.GetOptions()), selectStmt.GetTable().GetName());

                ConditionTypeValidator listener2 = new ConditionTypeValidator(dbTree_);
                selectStmt.Accept(listener2);
                // Use aggregation apis to support
                // - Count Function (aggregation functions)
                // - GroupBy (without any JOIN)
                if (QueryHelpers.HasColumnMatching(selectStmt, new string[] { "COUNT" }) && selectStmt.GetGroupBy().Size() == 0
                    && !selectStmt.IsDistinct() && selectStmt.GetColumns().Size() == 1
                    && myExecutor.GetOptions().EnableAggregateCount)
                {
                    result = new CountAggregationCommand(connection, myExecutor, selectStmt, parameters);
                }
                else if (QueryHelpers.HasColumnMatching(selectStmt, QueryHelpers.AggregateFunctionNames) || selectStmt.IsDistinct() || selectStmt.GetGroupBy().Size() > 0)
                {
                    result = new DistinctCommand(connection, myExecutor, selectStmt, parameters);
                }
                else
                { // no need to use aggregation apis, so just select as usual
                    SqlTable table = ((SqlQueryStatement)statement).GetTable();
                    // A plain SELECT uses the find cursor when the table exists or UseFindCommand
                    // is set, and otherwise the view select command with the recursive-eval flag.
                    bool tableExists = QueryHelpers.TableExists(connection, true, QueryHelpers.ResolveSchema(table, myExecutor.GetOptions()), table.GetName());
                    if (tableExists || myExecutor.GetOptions().UseFindCommand)
                    {
                        result = new FindCursorCommand(connection, myExecutor, selectStmt, parameters);
                    }
                    else
                    {
                        result = new ViewSelectCommand(connection, myExecutor, selectStmt, parameters, recursiveEvalEnabled, false);
                    }
                }
            }
            // INSERT
            else if (statement is SqlInsertStatement)
            {
                SqlInsertStatement insertStmt = (SqlInsertStatement)statement;
                if (insertStmt.GetSelect() != null)
                {
                    result = new InsertSelectCommand(connection, myExecutor, (SqlStatement)statement);
                }
                else
                {
                    // Loads the tables of the resolved schema so the visitor can check the insert
                    // target against them before the values command is built.
                    TableInfoCollection tables = new TableInfoCollection(connection.GetTables(null, QueryHelpers.ResolveSchema(insertStmt.GetTable(), myExecutor.GetOptions()), null));

                    TableExistenceVisitor listener = new TableExistenceVisitor(tables, connection);
                    insertStmt.Accept(listener);

                    result = new InsertValuesCommand(connection, myExecutor, (SqlStatement)statement, parameters);
                }
            }
            // UPDATE
            else if (statement is SqlUpdateStatement)
            {
                SqlUpdateStatement updateStmt = (SqlUpdateStatement)statement;
                if (updateStmt.GetSelect() != null)
                {
                    result = new UpdateSelectCommand(connection, myExecutor, updateStmt);
                }
                else
                {
                    result = new UpdateCommand(connection, myExecutor, updateStmt, parameters);
                }
            }
            // DELETE
            else if (statement is SqlDeleteStatement)
            {
                SqlDeleteStatement deleteStmt = (SqlDeleteStatement)statement;
                if (deleteStmt.GetSelect() != null)
                {
                    result = new DeleteSelectCommand(connection, myExecutor, deleteStmt);
                }
                else
                {
                    result = new DeleteCommand(connection, myExecutor, deleteStmt, parameters);
                }
            }
            // CREATE
            else if (statement is SqlCreateTableStatement)
            {
                result = new CreateTableCommand(connection, myExecutor, (SqlCreateTableStatement)statement);
            }
            // Call
            else if (statement is SqlCallSPStatement)
            {
                SqlCallSPStatement callStmt = (SqlCallSPStatement)statement;
                String ddlname = callStmt.GetSPName();
                // CALL names are compared with DataConvert.StringEquals, and an unmatched name
                // leaves the result null.
                if (DataConvert.StringEquals("AddDocument", ddlname))
                { // AddDocument
                    result = new AddDocumentCommand(connection, myExecutor, callStmt, parameters);
                }
                else if (DataConvert.StringEquals("GetDocument", ddlname))
                { // GetDocument
                    result = new GetDocumentProcedure(connection, myExecutor, callStmt, parameters);
                }
                else if (DataConvert.StringEquals("SearchDocument", ddlname))
                { // SearchDocument
                    result = new SearchDocumentProcedure(connection, myExecutor, callStmt, parameters);
                }
                else if (DataConvert.StringEquals("eval", ddlname))
                { // eval
                    result = new EvalProcedure(connection, myExecutor, callStmt, parameters);
                }
                // Schema creator
                else if (DataConvert.StringEquals("CreateSchema", ddlname))
                { // CreateSchema
                    result = new CreateSchemaProcedure(connection, myExecutor, callStmt, parameters);
                }
            }
            // DROP
            else if (statement is SqlDropStatement)
            {
                result = new DropTableCommand(connection, myExecutor, (SqlDropStatement)statement);
            }
            // API stream
            else if (statement is ApiRequest)
            {
                result = new ApiRequestCommand(connection, myExecutor, (ApiRequest)statement);
            }

            return result;
        }
    }

    sealed class CommandFactoryBasic : QueryCommandBase
    {
        private readonly IDataConnection connection;
        private readonly DataContext myExecutor;
        private readonly object statement;
        private readonly QueryParameterCollection parameters;
        public CommandFactoryBasic(IDataConnection connection_, DataContext executor_, Object statement_, QueryParameterCollection parameters_)
        {
            this.connection = connection_;
            this.myExecutor = executor_;
            this.statement = statement_;
            this.parameters = parameters_;
        }

        /// <summary>
        /// Unlike CommandFactory, every SELECT becomes a SelectCommand, and unsupported statement
        /// types throw instead of returning null.
        /// </summary>
        public IDataCommand CreateCommand()
        {
            IDataCommand result = null;
            // SELECT
            if (statement is SqlQueryStatement)
            {
                SqlQueryStatement selectStmt = (SqlQueryStatement)statement;
                ColumnTable dbTree_ = MetadataProvider.GetColumnTable(connection, null, QueryHelpers.ResolveSchema(selectStmt.GetTable(), myExecutor.GetOptions()), selectStmt.GetTable().GetName());
                ConditionTypeValidator listener = null;
                // For a join, the validator also gets the joined table's columns, so conditions on
                // either table can be checked.
                if (selectStmt.IsJoinQuery())
                {
                    SqlTable joinTable = selectStmt.GetTable().GetJoin().GetTable();
                    ColumnTable joinTree_ = MetadataProvider.GetColumnTable(connection, null, QueryHelpers.ResolveSchema(joinTable, myExecutor.GetOptions()), joinTable.GetName());
                    listener = new ConditionTypeValidator(dbTree_, joinTree_);
                }
                else
                {
                    listener = new ConditionTypeValidator(dbTree_);
                }
                selectStmt.Accept(listener);
                result = new SelectCommand(connection, myExecutor, (SqlStatement)statement, parameters);
            }
            // INSERT
            else if (statement is SqlInsertStatement)
            {
                SqlInsertStatement insertStmt = (SqlInsertStatement)statement;
                if (insertStmt.GetSelect() != null)
                {
                    result = new InsertSelectCommand(connection, myExecutor, insertStmt);
                }
                else
                {
                    result = new TableInsertCommand(connection, myExecutor, insertStmt, parameters);
                }
            }
            // API stream
            else if (statement is ApiRequest)
            {
                result = new ApiRequestCommand(connection, myExecutor, (ApiRequest)statement);
            }
            else
            {
                // The exception is thrown for any statement that is not a SELECT, an INSERT or an
                // ApiRequest.
                throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
            }

            return result;
        }
    }
    /* create statement -- end */


}
