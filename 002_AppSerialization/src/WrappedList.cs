/*
 * Holds several helpers for an SQL data layer. They are a generic list wrapper over one shared
 * inner List<T>, a modifier that reports a statement's tables to a TableVisitor, and a
 * lock-guarded cache of statements that can be run all at once. It also has a TableInfo collection
 * that matches tables by catalog, schema and name. Selects over a table-valued function can be
 * rewritten into a positional CALL run by a ProcedureExecutor. ProcedureQueryStatement drives that
 * path through a DataAccessProxy, or builds result columns from procedure parameters when only the
 * schema is wanted.
 */
using EvdeFen.Sql;
using System;
using System.Collections;
using System.Collections.Generic;

namespace App.Serialization
{
    #region WrappedList
    /// <summary>
    /// Every member forwards to the one inner List&lt;T&gt;, and the wrapper keeps no other state.
    /// Whatever list ReplaceList installs is the list every member reads and writes.
    /// </summary>
    public class WrappedList<T> : IList<T>, ICollection<T>, IEnumerable<T>, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// Set to a new list by both constructors. ReplaceList or the implicit conversion from
        /// List&lt;T&gt; can replace it with a caller's list, which is then shared, not copied.
        /// </summary>
        private List<T> items;

        public WrappedList()
        {
            items = new List<T>();
        }

        public WrappedList(int capacity)
        {
            items = new List<T>(capacity);
        }

        /// <summary>
        /// Wraps the same list instance without copying, so an Add through the wrapper also shows
        /// in the original List&lt;T&gt;. A null list converts to a null wrapper instead of an
        /// empty one.
        /// </summary>
        public static implicit operator WrappedList<T>(List<T> list)
        {
            if (list == null)
            {
                return null;
            }
            WrappedList<T> wrapped = new WrappedList<T>();
            wrapped.ReplaceList(list);
            return wrapped;
        }

        /// <summary>
        /// Hands back the inner list itself, so changes made through the result are seen by the
        /// wrapper too. A null wrapper converts to null.
        /// </summary>
        public static implicit operator List<T>(WrappedList<T> list)
        {
            if (list == null)
            {
                return null;
            }
            return list.AsList();
        }

        public void Add(T item)
        {
            items.Add(item);
        }

        /// <summary>
        /// Same effect as Insert; both pass straight to List&lt;T&gt;.Insert, which accepts an
        /// index from 0 to Count inclusive.
        /// </summary>
        public void InsertItem(int index, T item)
        {
            items.Insert(index, item);
        }

        /// <summary>
        /// Appends in the collection's enumeration order, and List&lt;T&gt;.AddRange throws
        /// ArgumentNullException for a null collection.
        /// </summary>
        public void AddRange(ICollection<T> collection)
        {
            items.AddRange(collection);
        }

        public T GetItemAt(int index)
        {
            return this[index];
        }

        public void SetItemAt(int index, T item)
        {
            this[index] = item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return CreateEnumerator();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return CreateEnumerator();
        }

        /// <summary>
        /// Both explicit GetEnumerator implementations route through here, so every foreach over
        /// the wrapper uses an ItemEnumerator built on this instance.
        /// </summary>
        public ItemEnumerator<T> CreateEnumerator()
        {
            return new ItemEnumerator<T>(this);
        }

        /// <summary>
        /// Stores the reference as given. Any later change made by the caller to that list is
        /// visible through the wrapper, and the other way round.
        /// </summary>
        public void ReplaceList(List<T> list)
        {
            items = list;
        }

        public List<T> AsList()
        {
            return items;
        }

        public T this[int index]
        {
            get
            {
                return items[index];
            }
            set
            {
                items[index] = value;
            }
        }

        public int GetItemCount()
        {
            return items.Count;
        }

        public T[] ToArray()
        {
            return ToTypedArray(typeof(T));
        }

        /// <summary>
        /// Sizes the array from the count at entry and copies element by element through the
        /// indexer in list order. For items [a, b] the result is a new array [a, b] that does not
        /// share storage with the list.
        /// </summary>
        public T[] ToTypedArray(Type type)
        {
            T[] result = new T[GetItemCount()];
            for (int i = 0; i < GetItemCount(); i++)
            {
                result[i] = GetItemAt(i);
            }
            return result;
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }

        public virtual void Clear()
        {
            items.Clear();
        }

        public int IndexOf(T item)
        {
            return items.IndexOf(item);
        }

        public int Count
        {
            get
            {
                return GetItemCount();
            }
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// The non-generic IList and ICollection members all cast the inner list and forward.
        /// List&lt;T&gt; itself rejects objects that are not of type T, so the wrapper adds no
        /// checks.
        /// </summary>
        bool IList.IsReadOnly
        {
            get
            {
                return ((IList)items).IsReadOnly;
            }
        }

        bool IList.IsFixedSize
        {
            get
            {
                return ((IList)items).IsFixedSize;
            }
        }

        object IList.this[int index]
        {
            get
            {
                return ((IList)items)[index];
            }
            set
            {
                ((IList)items)[index] = value;
            }
        }

        void IList.Remove(object value)
        {
            ((IList)items).Remove(value);
        }

        void IList.Insert(int index, object value)
        {
            ((IList)items).Insert(index, value);
        }

        int IList.IndexOf(object value)
        {
            return ((IList)items).IndexOf(value);
        }

        bool IList.Contains(object value)
        {
            return ((IList)items).Contains(value);
        }

        int IList.Add(object value)
        {
            return ((IList)items).Add(value);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        bool ICollection.IsSynchronized
        {
            get
            {
                return ((ICollection)items).IsSynchronized;
            }
        }

        object ICollection.SyncRoot
        {
            get
            {
                return ((ICollection)items).SyncRoot;
            }
        }

        /// <summary>
        /// Forwards to List&lt;T&gt;, which reports false here, so generic callers treat the
        /// wrapper as writable.
        /// </summary>
        bool ICollection<T>.IsReadOnly
        {
            get
            {
                return ((ICollection<T>)items).IsReadOnly;
            }
        }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
        }

        public bool Remove(T item)
        {
            return items.Remove(item);
        }

        /// <summary>
        /// Sorts the shared inner list in place, so any holder of AsList sees the new order.
        /// </summary>
        public void Sort(Comparison<T> comparison)
        {
            items.Sort(comparison);
        }
    }
    #endregion

    #region TableClauseModifier
    /// <summary>
    /// Walks the table clause of one statement and tells the TableVisitor about each table, before
    /// the base SqlModifier handles it.
    /// </summary>
    internal sealed class TableClauseModifier : SqlModifier
    {
        private TableVisitor visitor;

        public TableClauseModifier(TableVisitor visitor)
        {
            this.visitor = visitor;
        }

        /// <summary>
        /// Sets the clause marker to TABLE before any visit, so overrides that read _clause see the
        /// table clause. A select has all of its tables visited. Any other statement has only its
        /// single table visited, and nothing is visited when it has none. The statement must not be
        /// null.
        /// </summary>
        public void VisitStatement(SqlStatement statement)
        {
            _clause = CLAUSE_TYPE.TABLE;
            SqlSelectStatement select = statement as SqlSelectStatement;
            if (select != null)
            {
                this.Visit<SqlTable>(select.GetTables());
            }
            else if (statement.GetTable() != null)
            {
                Visit(statement.GetTable());
            }
        }

        /// <summary>
        /// Notifies the visitor first, with a null first argument, then returns whatever the base
        /// modifier produces for the table.
        /// </summary>
        protected override SqlTable Visit(SqlTable table)
        {
            visitor.VisitTable(null, table);
            return base.Visit(table);
        }
    }
    #endregion

    #region StatementCacheBase
    /// <summary>
    /// Keeps statements by string key, with every read and write done under one lock so callers on
    /// different threads do not interleave map operations.
    /// </summary>
    internal class StatementCacheBase : global::StatementCacheBase
    {
        private NameTableMap<string, CachedStatement> statements;
        private ILogger logger;
        private readonly object syncRoot = new object();

        public StatementCacheBase(ILogger logger)
        {
            statements = new NameTableMap<string, CachedStatement>();
            this.logger = logger;
        }

        public void Store(string key, CachedStatement statement)
        {
            lock (syncRoot)
            {
                statements.Put(key, statement);
            }
        }

        /// <summary>
        /// Checks for the key before reading, so a missing key yields null.
        /// </summary>
        public CachedStatement Find(string key)
        {
            lock (syncRoot)
            {
                if (statements.ContainsKey(key))
                {
                    return statements.Get(key);
                }
                return null;
            }
        }

        public void Remove(string key)
        {
            lock (syncRoot)
            {
                statements.Remove(key);
            }
        }

        /// <summary>
        /// Runs every cached statement and then empties the cache, all while holding the lock, so
        /// no Store or Find can slip in between the run and the clear.
        /// </summary>
        public void ExecuteAllAndClear()
        {
            lock (syncRoot)
            {
                KeyCursor keys = statements.GetKeyEnumerator();
                while (keys.MoveNext())
                {
                    CachedStatement statement = statements.Get((string)keys.GetCurrent());
                    // A failing statement is caught so the remaining ones still run. Its message
                    // is logged at level 4 only when a logger was supplied; otherwise it is
                    // dropped.
                    try
                    {
                        statement.Execute();
                    }
                    catch (Exception ex)
                    {
                        if (logger != null)
                        {
                            logger.Log(4, "", DataConvert.GetExceptionMessage(ex));
                        }
                    }
                }
                // Runs whether or not any statement failed, so failed statements are discarded
                // too, not kept for retry.
                statements.Clear();
            }
        }
    }
    #endregion

    #region TableInfoCollection
    internal class TableInfoCollection : RecordCollectionBase<TableInfo>
    {
        public TableInfoCollection(TableInfo[] tables)
            : base(tables)
        {
        }

        public TableInfoCollection()
            : base(new TableInfo[0])
        {
        }

        public TableInfo GetAt(int index)
        {
            return GetItem(index);
        }

        public TableInfo GetByName(string name)
        {
            return GetItemByName(name);
        }

        public TableInfo[] GetAll()
        {
            return items.ToArray();
        }

        /// <summary>
        /// Builds a probe TableInfo carrying only catalog, schema and name, then scans from index 0
        /// and returns the first entry CompareTables rates equal, or -1 when none matches or the
        /// collection is empty.
        /// </summary>
        public int IndexOfTable(string catalog, string schema, string tableName)
        {
            int count = GetCount();
            TableInfo target = new TableInfo(catalog, schema, tableName, null, null, null, false, null);
            for (int i = 0; i < count; i++)
            {
                // An exception while reading or comparing one entry is swallowed and the scan
                // moves on to the next index.
                try
                {
                    TableInfo current = GetAt(i);
                    if (CompareTables(target, current) == 0)
                    {
                        return i;
                    }
                }
                catch (Exception)
                {
                }
            }
            return -1;
        }

        public override string GetExtraInfoByIndex(int index, string name)
        {
            return GetItem(index).GetExtraInfo(name);
        }

        public override string GetExtraInfoByName(string tableName, string name)
        {
            return GetItemByName(tableName).GetExtraInfo(name);
        }

        public override string[] ListExtraInfoNamesByIndex(int index, string name)
        {
            return GetItem(index).ListExtraInfoNames();
        }

        public override string[] ListExtraInfoNamesByName(string tableName)
        {
            return GetItemByName(tableName).ListExtraInfoNames();
        }

        /// <summary>
        /// Orders by catalog, then schema, then table name, using CompareNames and stopping at the
        /// first difference. A null on either side counts as equal, so a null entry matches any
        /// probe.
        /// </summary>
        public override int CompareTables(TableInfo first, TableInfo second)
        {
            if (first == null || second == null)
            {
                return 0;
            }
            int result = this.CompareNames(first.GetCatalogName(), second.GetCatalogName());
            if (result != 0)
            {
                return result;
            }
            result = this.CompareNames(first.GetSchemaName(), second.GetSchemaName());
            if (result != 0)
            {
                return result;
            }
            return this.CompareNames(first.GetTableName(), second.GetTableName());
        }

        protected internal override string GetKeyName(TableInfo table)
        {
            return table.GetTableName();
        }

        /// <summary>
        /// Field names are matched case-insensitively, and InternalTableName comes from the table's
        /// extra info. An unknown field name falls back to the table name, so filters on it still
        /// compare against something.
        /// </summary>
        protected internal override string GetFieldValue(TableInfo table, string fieldName)
        {
            if (DataConvert.EqualsIgnoreCase("CatalogName", fieldName))
            {
                return table.GetCatalogName();
            }
            if (DataConvert.EqualsIgnoreCase("SchemaName", fieldName))
            {
                return table.GetSchemaName();
            }
            if (DataConvert.EqualsIgnoreCase("TableName", fieldName))
            {
                return table.GetTableName();
            }
            if (DataConvert.EqualsIgnoreCase("InternalTableName", fieldName))
            {
                return table.GetExtraInfo("InternalTableName");
            }
            if (DataConvert.EqualsIgnoreCase("TableType", fieldName))
            {
                return table.GetTableType();
            }
            return table.GetTableName();
        }

        /// <summary>
        /// Filter type 1001 ignores pattern and field and shows only rows not flagged hidden. Any
        /// other filter type goes to the base check, with the TableName case below first.
        /// </summary>
        protected internal override bool IsRowVisible(TableInfo table, int filterType, string pattern, string fieldName)
        {
            if (filterType == 1001)
            {
                return !table.GetIsHidden();
            }
            // The field name is matched with exact case here. A table whose non-empty internal
            // name passes the filter is shown even when its display name would not.
            if (fieldName != null && fieldName.Equals("TableName"))
            {
                string internalName = table.GetExtraInfo("InternalTableName");
                if (internalName != null && internalName.Length > 0)
                {
                    if (base.IsRowVisible(table, filterType, pattern, "InternalTableName"))
                    {
                        return true;
                    }
                }
            }
            return base.IsRowVisible(table, filterType, pattern, fieldName);
        }

        protected internal override void ThrowInvalidIndex(int index)
        {
            // Reports an out-of-range index as a DataException with the index in the message.
            throw new DataException("SqlException", MessageFormatter.Format("Invalid table index [{0}].", new object[] { index }));
        }

        protected internal override void ThrowInvalidName(string name)
        {
            throw new DataException("SqlException", MessageFormatter.Format("Invalid table name '{0}'", new object[] { name }));
        }
    }
    #endregion

    #region TableTypeExtension
    /// <summary>
    /// Returns the two arrays passed to the constructor as the same references, so later edits to
    /// them by the creator show up in both getters.
    /// </summary>
    internal class TableTypeExtension : ITableTypeExtension
    {
        private readonly string[] tableTypes;
        private readonly string[] viewTypes;

        public TableTypeExtension(string[] tableTypes, string[] viewTypes)
        {
            this.tableTypes = tableTypes;
            this.viewTypes = viewTypes;
        }

        public string[] GetTableTypes()
        {
            return tableTypes;
        }

        public string[] GetViewTypes()
        {
            return viewTypes;
        }
    }
    #endregion

    #region TableValuedFunctionDataAccess
    /// <summary>
    /// Turns a query whose select reads from a table-valued function into a procedure call. Any
    /// other query goes to the wrapped data access unchanged.
    /// </summary>
    internal class TableValuedFunctionDataAccess : ProxyIDataAccess
    {
        private ProcedureParameters procedureParameters;
        private SqlTable table;

        public TableValuedFunctionDataAccess(IDataConnection connection, IDataAccess dataAccess)
            : base(connection, dataAccess)
        {
        }

        public override IResultSet ExecuteQuery(IDataStatement statement, QueryParameterCollection parameters, int maxRows)
        {
            // With the QueryPassthrough connection property on, the query is forwarded as written;
            // a missing or unparsable value counts as off.
            if (DataConvert.ToBoolean(_connObj.GetConnectionProperty("QueryPassthrough"), false))
            {
                return base.ExecuteQuery(statement, parameters, maxRows);
            }
            SQLQuery query = statement.GetQuery();
            SqlTable functionTable = GetTable(query.GetQuery());
            if (functionTable != null && functionTable.IsFunctionValueTable())
            {
                // Builds a CALL over the function's name and binds its evaluated arguments as
                // parameters, replacing any parameters the caller passed. The result comes from
                // the executor, and maxRows is not passed to it on this path.
                SqlParser parser = BuildCallParser(functionTable);
                SQLQuery callQuery = new SQLQuery(parser, query.GetCommandType(), query.GetQueryId(), query.GetBatchId());
                parameters = BuildParameters(functionTable);
                ProcedureExecutor executor = new ProcedureExecutor();
                executor.SetConnection((ConnectionAdapter)_connObj);
                executor.SetQuery(callQuery.GetQuery());
                executor.SetExecutionMode(1);
                executor.Prepare();
                return executor.ExecuteQuery(parameters);
            }
            return base.ExecuteQuery(statement, parameters, maxRows);
        }

        /// <summary>
        /// Writes one placeholder per argument. A function f called with two arguments becomes
        /// "CALL f (?, ?)", and one with no arguments becomes "CALL f ()". Only the bare name goes
        /// into the text.
        /// </summary>
        private SqlParser BuildCallParser(SqlTable functionTable)
        {
            string name = functionTable.GetName();
            TextBuilder sql = new TextBuilder();
            sql.Append("CALL ");
            sql.Append(name);
            sql.Append(" (");
            SqlCollection<SqlExpression> arguments = functionTable.GetTableValueFunction().GetParameters();
            for (int i = 0; i < arguments.Size(); i++)
            {
                if (i != 0)
                {
                    sql.Append(", ");
                }
                sql.Append("?");
            }
            sql.Append(")");
            SqlTokenizer tokenizer = new SqlTokenizer(sql.ToString());
            // Tokenizes the same generated text that the parser receives, so both agree, and
            // parses it with the connection's parser context as a CALL statement.
            return new SqlParser(sql.ToString(), new SqlCallSPStatement(tokenizer, ((ConnectionAdapter)_connObj).GetParserContext()), StatementType.CALL);
        }

        private QueryParameterCollection BuildParameters(SqlTable functionTable)
        {
            SqlFormulaColumn function = functionTable.GetTableValueFunction();
            SqlCollection<SqlExpression> arguments = function.GetParameters();
            ProcedureParameters procParams = GetProcedureParameters(functionTable);
            // Passing more arguments than the procedure has inputs throws. Passing fewer is allowed,
            // and the trailing procedure parameters are then simply not sent.
            if (arguments.Size() > procParams.GetInputCount())
            {
                throw MessageFormatter.CreateException("TableValueFunction", "Invalid parameters. The table value function '{0}' should have no more than {1} parameters.", new object[] { functionTable.GetName(), procParams.GetInputCount() });
            }
            QueryParameterCollection result = new QueryParameterCollection();
            // Argument i is bound under the name of procedure parameter i. With arguments (10,
            // NULL), the first name gets the number 10 and the second gets null.
            for (int i = 0; i < arguments.Size(); i++)
            {
                SqlExpression argument = arguments.Get(i);
                SqlValue value = argument.Evaluate();
                // A SQL NULL argument is bound as a null object, a number as a number (as CALL passes it).
                object data = value.GetValueType() == SqlValueType.NULL ? null : value.GetValueType() == SqlValueType.NUMBER ? value.GetNumber() : value.GetOriginalValue();
                QueryParameter parameter = new QueryParameter(procParams.GetParameterName(i), data);
                // Each parameter carries the connection's source datetime string format so the
                // executor can parse date text arguments.
                parameter.SetDatetimeFormat(((ConnectionAdapter)_connObj).GetOption(DbOptions.SourceDatetimeStringFormat, null));
                result.Add(parameter);
            }
            return result;
        }

        private ProcedureParameters GetProcedureParameters(SqlTable functionTable)
        {
            // The parameters of this table's procedure, loaded for each call (the chain keeps one
            // instance for the connection's life). A failed load is wrapped.
            {
                try
                {
                    string catalog = functionTable.GetCatalog();
                    string schema = functionTable.GetSchema();
                    string name = functionTable.GetName();
                    procedureParameters = ((ConnectionAdapter)_connObj).LoadProcedureParameters(catalog, schema, name);
                }
                catch (Exception ex)
                {
                    throw new DataException("StoredProcedureStatement", DataConvert.GetExceptionMessage(ex), ex);
                }
            }
            // The result is also kept in the procedureParameters field, overwritten on each call.
            return procedureParameters;
        }

        private SqlTable GetTable(SqlParser parser)
        {
            // The table of this parser's select, none for a statement without a select (the
            // CALL the rewrite sends on).
            this.table = parser.GetSelect() != null ? parser.GetSelect().GetTable() : null;
            return this.table;
        }
    }
    #endregion

    #region ProcedureQueryStatement
    /// <summary>
    /// Executes a select over a procedure-backed table. In schema-only mode it builds the columns
    /// from procedure metadata instead of running anything.
    /// </summary>
    internal class ProcedureQueryStatement : StatementBase
    {
        /// <summary>
        /// Returns the statement created by the last ExecuteStatement; before any execution it
        /// holds whatever the base class set.
        /// </summary>
        public override IDataStatement GetStatement()
        {
            return dataStatement;
        }

        protected internal override void ResetState()
        {
        }

        protected internal override IResultSet PassThroughResult(IResultSet result)
        {
            return result;
        }

        /// <summary>
        /// Schema-only requests never reach the data source for rows: columns come from procedure
        /// parameter metadata and are handed to SelectBuilder with no result data.
        /// </summary>
        protected internal override IResultSet ExecuteStatement()
        {
            if (PermissionChecker.IsSchemaOnly(this.behavior))
            {
                SqlQueryStatement select = parser.GetSelect();
                SqlCollection<SqlColumn> columns = select.GetColumns();
                ColumnTable columnInfos = BuildColumns(columns);
                return new SelectBuilder(connection, null).Build(columnInfos, null, table);
            }
            // The inner TableValuedFunctionDataAccess gets a null inner access, so any query it
            // does not rewrite reaches ProxyIDataAccess with nothing below it.
            IDataAccess access = new DataAccessProxy(connection, new TableValuedFunctionDataAccess(connection, null));
            // Stored in the field so GetStatement returns this same statement after execution.
            dataStatement = new MetadataStatement(connection, new SQLQuery(parser, GetCommandType(), null, null));
            return access.ExecuteQuery(dataStatement, parameters, GetMaxRows());
        }

        /// <summary>
        /// Loads the procedure's parameters afresh and maps select columns to type-6 parameters.
        /// Each requested name must match one; otherwise the build stops with an exception.
        /// </summary>
        private ColumnTable BuildColumns(SqlCollection<SqlColumn> selectColumns)
        {
            ProcedureParameters procParams = connection.LoadProcedureParameters(table.GetCatalog(), table.GetSchema(), table.GetName());
            ColumnTable columns = new ColumnTable();
            foreach (SqlColumn column in selectColumns)
            {
                if (column is SqlWildcardColumn)
                {
                    // The ordinal counts only type-6 parameters. For parameters [p (type 1), x
                    // (type 6), y (type 6)], "*" yields x at 0 and y at 1, and no columns at all
                    // when there is no type-6 parameter.
                    int ordinal = 0;
                    foreach (SpParameterInfo param in procParams.GetParameterArray())
                    {
                        if (param.GetParamType() == 6)
                        {
                            columns.Add(new MetaInfo(ordinal++, param.GetCatalogName(), param.GetSchemaName(), param.GetProcedureName(), param.GetProcedureName(), param.GetParameterName(), param.GetParameterName(), param.GetDataType(), 0, param.GetColumnSize(), param.GetPrecision(), param.GetScale(), false, false, false, true, true, false, false, null, null, null));
                        }
                    }
                }
                else
                {
                    // The name is matched case-insensitively against type-6 parameter names, and
                    // the first match wins.
                    string name = column.GetColumnName();
                    string alias = column.GetAlias();
                    bool found = false;
                    for (int i = 0; i < procParams.GetCount(); i++)
                    {
                        SpParameterInfo param = procParams.GetItem(i);
                        if (param.GetParamType() == 6 && DataConvert.EqualsIgnoreCase(param.GetParameterName(), name))
                        {
                            // Here the ordinal is i, the position in the full parameter list, so
                            // selecting y from the list above gives ordinal 2, not 1. The column
                            // keeps its written name and alias.
                            columns.Add(new MetaInfo(i, param.GetCatalogName(), param.GetSchemaName(), param.GetProcedureName(), param.GetProcedureName(), name, alias, param.GetDataType(), 0, param.GetColumnSize(), param.GetPrecision(), param.GetScale(), false, false, false, true, true, false, false, null, null, null));
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        throw MessageFormatter.CreateException("", "The column [{0}] does not exist.", new object[] { name });
                    }
                }
            }
            return columns;
        }

        public ProcedureQueryStatement()
        {
        }
    }
    #endregion
}
