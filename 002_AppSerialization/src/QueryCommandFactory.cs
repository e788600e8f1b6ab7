/*
 * Turns a parsed SQL query into an executable data command and supplies the helpers those commands
 * share. Each factory constructor resolves the target schema, loads the table's column metadata,
 * checks comparison types with ConditionTypeValidator when the query has a SELECT part, and
 * rewrites a clone of the query with QueryModifier. CreateCommand then picks a command class from
 * the rewritten statement's type, whether TableLookup finds the table, and whether a source view
 * named by the "collection" setting exists. QueryHelpers holds static state shared across threads:
 * a lock-guarded counter used in generated object ids. ValueAssigner and NodeTreeHelper read and
 * build BsonElement trees along FieldSpec paths, and the three visitors walk statements to check
 * types, check that tables exist and attach column metadata.
 */
using System;
using EvdeFen.Sql;
using System.Globalization;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace App.Serialization
{
    /// <summary>
    /// Builds commands for a single query; all rewriting happens in the constructor, so
    /// CreateCommand only dispatches on the stored results.
    /// </summary>
    internal sealed class QueryCommandFactory : QueryCommandBase
    {
        private readonly IDataConnection connection;
        private readonly DataContext context;
        /// <summary>
        /// Statement taken from the rewritten clone, which CreateCommand dispatches on.
        /// </summary>
        private readonly SqlStatement statement;
        private readonly QueryParameterCollection parameters;
        /// <summary>
        /// Query as passed in, used for its statement type, its settings and the original text in
        /// error messages.
        /// </summary>
        private readonly SQLQuery sqlQuery;

        /// <summary>
        /// The "collection" setting is read through Get without a ContainsKey check, unlike
        /// CreateCommand.
        /// </summary>
        public QueryCommandFactory(IDataConnection _connection, DataContext mongoDBConnection, SQLQuery query, QueryParameterCollection parameters)
        {
            this.connection = _connection;
            this.context = mongoDBConnection;
            this.parameters = parameters;
            this.sqlQuery = query;
            string str = (string) query.GetSettings().Get("collection");

            // The schema comes from the table's own qualifier, or from DefaultDatabase when it has
            // none, and selects the column metadata that both the validator and the modifier use.
            SqlTable tableDef = query.GetQuery().GetStatement().GetTable();
            String dbName = QueryHelpers.ResolveSchema(tableDef, mongoDBConnection.GetOptions());
            ColumnTable columnTable = MetadataProvider.GetColumnTable(this.connection, this.connection.GetCatalogName(), dbName, tableDef.GetName());
            // Type checks on conditions run only when the query has a SELECT part; any failing
            // comparison throws before the rewrite below.
            if (query.GetQuery().GetSelect() != null)
            {
                ConditionTypeValidator validator = new ConditionTypeValidator(columnTable);
                query.GetQuery().GetStatement().Accept(validator);
            }

            QueryModifier modifier = new QueryModifier(columnTable, str);
            // QueryModifier works on the object returned by Clone() rather than on the query held
            // in sqlQuery, so GetOriginal and GetStatementType keep reporting the query as parsed.
            SqlParser sqlParser = (SqlParser) query.GetQuery().Clone();
            modifier.Modify(sqlParser);
            this.statement = sqlParser.GetStatement();
        }

        public IDataCommand CreateCommand()
        {
            // The statement type is read from the original query, not the rewritten one, and
            // CREATE is rejected before any command is built.
            if (this.sqlQuery.GetQuery().GetStatementType() == StatementType.CREATE)
            {
                throw MessageFormatter.CreateException((Exception) null, "The query '{0}' is not supported.", new object[1]
                {
                    this.sqlQuery.GetQuery().GetOriginal()
                });
            }

            IDataCommand command = null;
            // A non-null lookup sends selects and inserts to table commands and makes updates and
            // deletes throw.
            TableLookup lookup = TableLookup.Find(this.statement.GetTable(), this.connection);
            if (this.statement is SqlQueryStatement)
            {
                SqlQueryStatement query = (SqlQueryStatement) this.statement;
                // A SELECT whose table TableLookup finds goes to SelectCommand, ahead of the
                // aggregate and DISTINCT checks.
                if (lookup != null)
                    command = new SelectCommand(this.connection, this.context, this.statement, this.parameters);
                else if (QueryHelpers.HasColumnMatching(query, QueryHelpers.AggregateFunctionNames) || query.IsDistinct() ||
                         (query.GetGroupBy().Size() > 0))
                {
                    // Reached when a formula column is named like an entry of
                    // AggregateFunctionNames (case-insensitive), or the query is DISTINCT or has
                    // GROUP BY; for example SELECT COUNT(x) FROM t lands here.
                    command = new DistinctCommand(this.connection, this.context, query, this.parameters);
                }
                else
                {
                    // Without settings or without a "collection" key, this step is skipped and
                    // ViewSelectCommand is used.
                    if (this.sqlQuery.GetSettings() != null && this.sqlQuery.GetSettings().ContainsKey("collection"))
                    {
                        string collection = (string) this.sqlQuery.GetSettings().Get("collection");
                        // When the table has no schema, the connection's default (DefaultDatabase) is used,
                        // the same fallback as ResolveSchema.
                        bool sourceViewExists = QueryHelpers.TableExists(this.connection, true, this.statement.GetTable().GetSchema() != null
                            ? this.statement.GetTable().GetSchema()
                            : this.context.GetOptions().DefaultDatabase,
                            collection);
                        if (sourceViewExists)
                            return new FindCursorSimpleCommand(this.connection, this.context, this.statement, this.parameters);
                    }

                    // Fallback for a plain SELECT when no matching source view exists; this
                    // factory passes true as the fifth argument.
                    command = new ViewSelectCommand(this.connection, this.context, query, this.parameters, true);
                }
            }
            else if ((this.statement is SqlInsertStatement) || (this.statement is SqlXsertStatement))
            {
                // Both insert statement kinds go to TableInsertCommand for a looked-up table;
                // otherwise an INSERT with a SELECT part goes to InsertSelectCommand, which gets
                // no parameters, and any other INSERT goes to InsertValuesCommand.
                if (lookup != null)
                    command = new TableInsertCommand(this.connection, this.context, this.statement, this.parameters);
                else if (((SqlInsertStatement) this.statement).GetSelect() != null)
                    command = new InsertSelectCommand(this.connection, this.context, this.statement);
                else
                    command = new InsertValuesCommand(this.connection, this.context, this.statement, this.parameters);
            }
            else if (this.statement is SqlUpdateStatement)
            {
                // UPDATE and DELETE against a looked-up table throw, and otherwise they split like
                // inserts, on whether a SELECT part is present.
                if (lookup != null)
                    throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
                if (((SqlUpdateStatement) this.statement).GetSelect() != null)
                    command = new UpdateSelectCommand(this.connection, this.context, (SqlUpdateStatement) this.statement);
                else
                    command = new UpdateCommand(this.connection, this.context, (SqlUpdateStatement) this.statement, this.parameters);
            }
            else if (this.statement is SqlDeleteStatement)
            {
                if (lookup != null)
                    throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
                if (((SqlDeleteStatement) this.statement).GetSelect() != null)
                    command = new DeleteSelectCommand(this.connection, this.context, (SqlDeleteStatement) this.statement);
                else
                    command = new DeleteCommand(this.connection, this.context, (SqlDeleteStatement) this.statement, this.parameters);
            }
            else if (this.statement is SqlDropStatement)
                command = new DropTableCommand(this.connection, this.context, (SqlDropStatement) this.statement);
            // A statement matching none of the branches leaves command null, and null is returned.
            return command;
        }
    }

    /// <summary>
    /// Same construction and dispatch as QueryCommandFactory, with three differences: CREATE is
    /// reported as an existing table, a plain SELECT may return FindCursorCommand, and
    /// DropTableCommand receives the statement uncast.
    /// </summary>
    internal sealed class CreateTableCommandFactory : QueryCommandBase
    {
        private readonly IDataConnection connection;
        private readonly DataContext context;
        private readonly SqlStatement statement;
        private readonly QueryParameterCollection parameters;
        private readonly SQLQuery sqlQuery;

        public CreateTableCommandFactory(IDataConnection _connection, DataContext mongoDBConnection, SQLQuery query,
            QueryParameterCollection parameters)
        {
            this.connection = _connection;
            this.context = mongoDBConnection;
            this.parameters = parameters;
            this.sqlQuery = query;
            // Unlike the other factory's CreateCommand, this class reads "collection" through Get
            // here and again in CreateCommand, never with a ContainsKey check.
            string str = (string) query.GetSettings().Get("collection");

            SqlTable tableDef = query.GetQuery().GetStatement().GetTable();
            String dbName = QueryHelpers.ResolveSchema(tableDef, mongoDBConnection.GetOptions());
            ColumnTable columnTable = MetadataProvider.GetColumnTable(this.connection, this.connection.GetCatalogName(), dbName, tableDef.GetName());
            if (query.GetQuery().GetSelect() != null)
            {
                ConditionTypeValidator validator = new ConditionTypeValidator(columnTable);
                query.GetQuery().GetStatement().Accept(validator);
            }

            QueryModifier modifier = new QueryModifier(columnTable, str);
            SqlParser sqlParser = (SqlParser) query.GetQuery().Clone();
            modifier.Modify(sqlParser);
            this.statement = sqlParser.GetStatement();
        }

        public IDataCommand CreateCommand()
        {
            // A CREATE statement always ends here with an exception that names the table from the
            // original statement.
            if (this.sqlQuery.GetQuery().GetStatementType() == StatementType.CREATE)
            {
                throw CreateTableException.Create((Exception) null, "The table [{0}] already exists.", new object[1]
                {
                    this.sqlQuery.GetQuery().GetStatement().GetTableName()
                });
            }

            IDataCommand command = null;
            TableLookup tableLookup = TableLookup.Find(this.statement.GetTable(), this.connection);
            if (this.statement is SqlQueryStatement)
            {
                SqlQueryStatement query = (SqlQueryStatement) this.statement;
                if (tableLookup != null)
                    command = new SelectCommand(this.connection, this.context, this.statement, this.parameters);
                else if (QueryHelpers.HasColumnMatching(query, QueryHelpers.AggregateFunctionNames) || query.IsDistinct() ||
                         (query.GetGroupBy().Size() > 0))
                {
                    command = new DistinctCommand(this.connection, this.context, query, this.parameters);
                }
                else
                {
                    // The source-view check always runs for a plain SELECT, without a ContainsKey
                    // test on the settings.
                    string collection = (string) this.sqlQuery.GetSettings().Get("collection");
                    bool sourceViewExists = QueryHelpers.TableExists(this.connection, true, this.statement.GetTable().GetSchema() != null
                        ? this.statement.GetTable().GetSchema()
                        : this.context.GetOptions().DefaultDatabase, collection);
                    if (sourceViewExists)
                        return new FindCursorCommand(this.connection, this.context, this.statement, this.parameters);
                    // Fallback without the fifth argument that QueryCommandFactory passes.
                    command = new ViewSelectCommand(this.connection, this.context, query, this.parameters);
                }
            }
            else if ((this.statement is SqlInsertStatement) || (this.statement is SqlXsertStatement))
            {
                if (tableLookup != null)
                    command = new TableInsertCommand(this.connection, this.context, this.statement, this.parameters);
                else if (((SqlInsertStatement) this.statement).GetSelect() != null)
                    command = new InsertSelectCommand(this.connection, this.context, this.statement);
                else
                    command = new InsertValuesCommand(this.connection, this.context, this.statement, this.parameters);
            }
            else if (this.statement is SqlUpdateStatement)
            {
                if (tableLookup != null)
                    throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
                if (((SqlUpdateStatement) this.statement).GetSelect() != null)
                    command = new UpdateSelectCommand(this.connection, this.context, (SqlUpdateStatement) this.statement);
                else
                    command = new UpdateCommand(this.connection, this.context, (SqlUpdateStatement) this.statement, this.parameters);
            }
            else if (this.statement is SqlDeleteStatement)
            {
                if (tableLookup != null)
                    throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
                if (((SqlDeleteStatement) this.statement).GetSelect() != null)
                    command = new DeleteSelectCommand(this.connection, this.context, (SqlDeleteStatement) this.statement);
                else
                    command = new DeleteCommand(this.connection, this.context, (SqlDeleteStatement) this.statement, this.parameters);
            }
            else if (this.statement is SqlDropStatement)
                command = new DropTableCommand(this.connection, this.context, this.statement);
            // Null when the statement type matches none of the branches.
            return command;
        }
    }

    /// <summary>
    /// Static helpers plus shared static state; the static constructor fills the name arrays and
    /// seeds the object-id counter.
    /// </summary>
    internal sealed class QueryHelpers
    {
        public static CultureInfo Culture;
        public static readonly string[] AggregateFunctionNames;
        public static readonly string[] TextTypeNames;
        public static readonly long MinDateMillis;
        /// <summary>
        /// Guards objectIdCounter so concurrent GenerateObjectId calls each get a distinct
        /// increment.
        /// </summary>
        private static object objectIdCounterLock;
        private static int objectIdCounter;

        private QueryHelpers()
        {
        }

        /// <summary>
        /// Returns false as soon as any column's name starts with another column's name, comparing
        /// each ordered pair once per direction. For columns "a" and "ab", "ab".StartsWith("a")
        /// gives false; two columns both named "x" also give false; no columns, or one column, give
        /// true.
        /// </summary>
        public static bool HasPrefixedColumnNames(SqlQueryStatement statement)
        {
            bool flag = true;
            for (int index1 = 0; index1 < statement.GetColumns().Size(); ++index1)
            {
                SqlColumn column1 = statement.GetColumns().Get(index1);
                bool flag1 = false;
                for (int index2 = 0; index2 < statement.GetColumns().Size(); ++index2)
                {
                    SqlColumn column2 = statement.GetColumns().Get(index2);
                    if (index2 != index1)
                    {
                        string columnName = column1.GetColumnName();
                        // StartsWith here takes the current culture's comparison rules, not
                        // QueryHelpers.Culture.
                        if (columnName.StartsWith(column2.GetColumnName()))
                        {
                            flag1 = true;
                            break;
                        }
                    }
                }

                if (flag1)
                {
                    flag = false;
                    break;
                }
            }

            return flag;
        }

        /// <summary>
        /// Only formula columns are tested, and a plain column named "SUM" never matches. The first
        /// formula column whose name equals any entry of names, ignoring case, ends the search with
        /// true.
        /// </summary>
        public static bool HasColumnMatching(SqlQueryStatement statement, string[] names)
        {
            using (SqlCollectionEnum<SqlColumn> enumerator = statement.GetColumns().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    SqlColumn current = enumerator.Current;
                    if (current is SqlFormulaColumn)
                    {
                        bool flag = false;
                        for (int index = 0; index < names.Length; ++index)
                        {
                            if (DataConvert.EqualsIgnoreCase(names[index], current.GetColumnName()))
                            {
                                flag = true;
                                break;
                            }
                        }

                        if (flag)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a 12-byte id laid out as 4 bytes of time, 3 bytes of host-name hash, 2 bytes of
        /// process id and 3 bytes of counter. The time (seconds since 1970) is written high byte first,
        /// the other fields low byte first. The result is then converted by DataConvert.ToHexBytes and read as
        /// ASCII text.
        /// </summary>
        public static string GenerateObjectId()
        {
            long epochTicks = 621355968000000000L;
            // Bytes 0 to 3 hold the time, 4 to 6 the host hash, 7 and 8 the process id and 9 to 11
            // the counter.
            byte[] objectId = new byte[12];
            SystemClock clock = SystemClock.GetInstance();
            // The seconds since 1970 are masked to their low 32 bits, so only those bits of the
            // value are kept.
            int timestamp = (int) (uint.MaxValue & (clock.GetUtcTicks() - epochTicks) / TimeSpan.TicksPerSecond);
            // Big-endian write: a timestamp of 0x01020304 gives bytes 01 02 03 04 in positions 0
            // to 3.
            objectId[3] = (byte) (timestamp & byte.MaxValue);
            objectId[2] = (byte) (timestamp >> 8 & byte.MaxValue);
            objectId[1] = (byte) (timestamp >> 16 & byte.MaxValue);
            objectId[0] = (byte) (timestamp >> 24 & byte.MaxValue);
            // Only the first three bytes of the host-name digest are used.
            byte[] machineHash = QueryHelpers.HashMachineName(QueryHelpers.GetHostName());
            objectId[4] = machineHash[0];
            objectId[5] = machineHash[1];
            objectId[6] = machineHash[2];
            // Only the low 16 bits of the process id are stored, low byte first; a process id of
            // 0x12345 gives bytes 45 23.
            int processId = QueryHelpers.GetProcessId();
            objectId[7] = (byte) (processId & byte.MaxValue);
            objectId[8] = (byte) (processId >> 8 & byte.MaxValue);
            // Only the low 24 bits of the counter are stored, so ids from one process and second
            // differ in the last three bytes until 16,777,216 calls have passed.
            int counter = QueryHelpers.NextCounter();
            objectId[9] = (byte) (counter & byte.MaxValue);
            objectId[10] = (byte) (counter >> 8 & byte.MaxValue);
            objectId[11] = (byte) (counter >> 16 & byte.MaxValue);
            byte[] bytes = DataConvert.ToHexBytes(objectId, false);
            return Encoding.ASCII.GetString(bytes);
        }

        public static string ResolveSchema(SqlTable table, ProviderSettings connection)
        {
            // A null schema falls back to DefaultDatabase; any non-null schema, even an empty one,
            // is kept.
            return table.GetSchema() != null ? table.GetSchema() : connection.DefaultDatabase;
        }

        /// <summary>
        /// With isView set, only entries whose ____INTERNAL_TYPE is ____SOURCE_VIEW are counted.
        /// Names are compared with DataConvert.EqualsIgnoreCase, and the first match ends the search.
        /// </summary>
        public static bool TableExists(IDataConnection connection, bool isView, string filter, string collectionName)
        {
            bool flag = false;
            // The filter is passed as the second argument of GetViews or GetTables, with null for
            // the first and third.
            TableInfo[] tableInfoArray = new TableInfo[0];
            if (isView)
                tableInfoArray = connection.GetViews(null, filter, null);
            else
                tableInfoArray = connection.GetTables(null, filter, null);
            foreach (TableInfo tableInfo in tableInfoArray)
            {
                // Views without the source-view marker are skipped before their names are
                // compared; with isView false every table is compared.
                if (isView && !string.Equals("____SOURCE_VIEW", tableInfo.GetExtraInfo("____INTERNAL_TYPE")))
                    continue;
                if (DataConvert.EqualsIgnoreCase(tableInfo.GetTableName(), collectionName))
                {
                    flag = true;
                    break;
                }
            }

            return flag;
        }

        /// <summary>
        /// Returns the incremented value. The increment happens inside the lock, and Monitor.Exit
        /// runs only if Enter actually took the lock.
        /// </summary>
        private static int NextCounter()
        {
            bool lockTaken = false;
            object obj = null;
            int value = 0;
            try
            {
                Monitor.Enter(obj = QueryHelpers.objectIdCounterLock, ref lockTaken);
                // Pre-increment: a counter seeded at 41 returns 42 on the first call.
                value = ++QueryHelpers.objectIdCounter;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(obj);
            }

            return value;
        }

        private static string GetHostName()
        {
            return Dns.GetHostName();
        }

        private static int GetProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Returns the MD5 digest of the UTF-8 bytes of the name. Any exception thrown while
        /// hashing is swallowed, and the empty array is returned.
        /// </summary>
        private static byte[] HashMachineName(string res)
        {
            MD5CryptoServiceProvider cryptoServiceProvider = new MD5CryptoServiceProvider();
            cryptoServiceProvider.Initialize();
            byte[] numArray = new byte[0];
            try
            {
                numArray = cryptoServiceProvider.ComputeHash(DataConvert.ToUtf8Bytes(res));
            }
            catch (Exception)
            {
            }

            return numArray;
        }

        /// <summary>
        /// The string is used as both inputs to FieldSpec.Parse, split on commas.
        /// </summary>
        public static bool TreeContains(string str, char character)
        {
            // Parses the string into a FieldSpec tree and reports whether any node in it is an
            // array index.
            return QueryHelpers.ContainsMarker(FieldSpec.Parse(str, str, ",", character));
        }

        /// <summary>
        /// Depth-first search; it stops at the first node whose name passes FieldSpec.IsArrayIndex.
        /// </summary>
        private static bool ContainsMarker(FieldSpec descr)
        {
            if (FieldSpec.IsArrayIndex(descr.Name))
                return true;
            if (descr.Children != null)
            {
                using (ItemEnumerator<FieldSpec> enumerator = descr.Children.CreateEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        if (QueryHelpers.ContainsMarker(enumerator.Current))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies each property of the column into a new MetaInfo. The ordinal and queryName come
        /// from the caller, and extra info is passed through CloneExtraInfo rather than taken
        /// directly.
        /// </summary>
        public static MetaInfo CreateMetaInfo(int ordinal, ColumnInfo column, string queryName)
        {
            return new MetaInfo(ordinal, column.GetCatalogName(), column.GetSchemaName(), column.GetTableName(),
                column.GetTableAlias(), column.GetColumnName(), queryName, column.GetDataType(), column.GetBinaryDataType(),
                column.GetColumnSize(), column.GetPrecision(), column.GetScale(), column.GetIsDbGenerated(), column.GetIsOwnedByDB(),
                column.GetIsHidden(), column.GetIsNullable(), column.GetIsReadonly(), column.GetIsKey(), column.GetIsAutoIncrement(),
                column.GetDescription(), column.GetReference(), InfoUtilities.CloneExtraInfo(column));
        }

        /// <summary>
        /// Returns the same array it was given, reordered in place, so the caller's buffer is
        /// changed too. PYTHON and NETLOCAL leave the bytes untouched.
        /// </summary>
        public static byte[] ReorderGuidBytes(byte[] data, GuidLayout layout)
        {
            if (layout == GuidLayout.PYTHON || layout == GuidLayout.NETLOCAL)
                return data;
            // Reverses the first 4 bytes, then the next two pairs. For input bytes 00 to 0F this
            // gives 03 02 01 00 05 04 07 06, with bytes 8 to 15 unchanged.
            if (layout == GuidLayout.DOTNET)
            {
                QueryHelpers.ReverseBytes(data, 0, 4);
                QueryHelpers.ReverseBytes(data, 4, 2);
                QueryHelpers.ReverseBytes(data, 6, 2);
            }
            else if (layout == GuidLayout.JAVA)
            {
                // JAVA reverses each 8-byte half as a whole. Any other layout falls through and
                // the bytes come back unchanged.
                QueryHelpers.ReverseBytes(data, 0, 8);
                QueryHelpers.ReverseBytes(data, 8, 8);
            }

            return data;
        }

        /// <summary>
        /// Swaps from both ends of the range toward the middle, and a length of 0 or 1 leaves the
        /// bytes as they are. The caller must keep offset + length within the array.
        /// </summary>
        private static void ReverseBytes(byte[] bytes, int offset, int length)
        {
            for (int index1 = offset, index2 = offset + length - 1; index1 < index2; ++index1, --index2)
            {
                byte num = bytes[index1];
                bytes[index1] = bytes[index2];
                bytes[index2] = num;
            }
        }

        /// <summary>
        /// Runs once before first use of QueryHelpers, so every field above is set before any
        /// helper reads it.
        /// </summary>
        static QueryHelpers()
        {
            QueryHelpers.Culture = CultureInfo.InvariantCulture;
            QueryHelpers.AggregateFunctionNames = new string[6]
            {
                "AVG",
                "SUM",
                "MIN",
                "MAX",
                "COUNT",
                "COUNT_DISTINCT"
            };
            QueryHelpers.TextTypeNames = new string[2]
            {
                "DOCUMENT",
                "TEXT"
            };
            QueryHelpers.MinDateMillis = -62135596800000L;
            QueryHelpers.objectIdCounterLock = new object();
            // Random.Next() gives a non-negative start, so ids do not begin from a fixed counter
            // value.
            QueryHelpers.objectIdCounter = new Random().Next();
        }
    }
    /// <summary>
    /// Reads one value out of a BsonElement tree into a slot of a row array, using a FieldSpec
    /// path.
    /// </summary>
    internal sealed class ValueAssigner
    {
        /// <summary>
        /// Writes into values[spec.Index], which must be a valid index. A missing node stores null. A
        /// null root leaves the slot unchanged.
        /// </summary>
        internal static void AssignValue(object[] values, BsonElement root, FieldSpec spec, bool firstOption, bool secondOption)
        {
            if (null == root)
                return;
            BsonElement node = ValueAssigner.FindNodeFor(root, spec);
            object value = null;
            if (node != null)
            {
                // Nodes with type code 3 or 4 are converted through BsonJsonRenderer with both options. Other
                // nodes give their raw Value.
                if (node.TypeCode == 3 || node.TypeCode == 4)
                {
                    value = new BsonJsonRenderer(firstOption, secondOption);
                    ((BsonJsonRenderer) value).Write(node);
                    value = ((BsonJsonRenderer) value).GetJson();
                }
                else
                    value = node.Value;
            }

            values[spec.Index] = value;
        }

        /// <summary>
        /// Follows only the first child of each spec level, matching node children by name. The top
        /// spec's own name is never compared with the node. For a spec "doc" &gt; "x" &gt; "y", the
        /// search goes root, then root's child "x", then that node's child "y", and returns it when
        /// the leaf names match. A missing child makes the next call return null.
        /// </summary>
        internal static BsonElement FindNodeFor(BsonElement node, FieldSpec spec)
        {
            if (null == node)
                return null;
            if (null == spec.Children)
            {
                if (spec.Name.Equals(node.Name))
                    return node;
                // A leaf named "$ROOT" matches whatever node it reaches, whatever that node's
                // name.
                return spec.Name.Equals("$ROOT") ? node : null;
            }

            FieldSpec descr = spec.Children.GetItemAt(0);
            return ValueAssigner.FindNodeFor(node.FindChildByName(descr.Name), descr);
        }
    }
    /// <summary>
    /// Builds and copies BsonElement trees.
    /// </summary>
    internal sealed class NodeTreeHelper
    {
        /// <summary>
        /// Leaf specs (IsLeaf) set the value and type code. Other specs create any missing children by
        /// name and recurse, so existing children are reused.
        /// </summary>
        public static void FillNodeTree(FieldSpec desc, BsonElement node, int typeCode, object value)
        {
            // A spec without a name keeps the node's existing name.
            if (desc.Name != null)
                node.Name = desc.Name;
            if (desc.IsLeaf)
            {
                node.Value = value;
                node.TypeCode = (Byte) typeCode;
            }
            else
            {
                // Children is assumed to be non-null for non-leaf specs.
                for (int index = 0; index < desc.Children.GetItemCount(); ++index)
                {
                    FieldSpec descr = desc.Children.GetItemAt(index);
                    BsonElement child = node.FindChildByName(descr.Name);
                    if (child == null)
                    {
                        child = new BsonElement();
                        child.Name = descr.Name;
                        // A new child gets type code 4 when the name of its first sub-spec is an
                        // array index, and 3 when it has sub-specs otherwise. A child for a leaf
                        // spec gets no type code here; the recursive call sets it.
                        if (descr.Children != null && descr.Children.GetItemCount() > 0)
                            child.TypeCode = !FieldSpec.IsArrayIndex(descr.Children.GetItemAt(0).Name) ? (byte) 3 : (byte) 4;
                        node.AddChild(child);
                    }

                    // Every leaf under desc receives the same value and typeCode.
                    NodeTreeHelper.FillNodeTree(descr, child, typeCode, value);
                }
            }
        }

        /// <summary>
        /// Recursive copy in child order, with the copy's root detached from any parent.
        /// </summary>
        public static BsonElement CloneTree(BsonElement value)
        {
            BsonElement copy = new BsonElement();
            copy.Parent = null;
            copy.TypeCode = value.TypeCode;
            copy.Name = value.Name;
            // Value is assigned, not cloned, so a reference-type value is shared by both trees.
            copy.Value = value.Value;
            for (int index = 0; index < value.GetChildCount(); ++index)
            {
                BsonElement childCopy = NodeTreeHelper.CloneTree(value.GetChildAt(index));
                childCopy.Parent = copy;
                copy.AddChild(childCopy);
            }

            return copy;
        }
    }
    /// <summary>
    /// Walks a statement's conditions and throws for LIKE or range comparisons on columns whose
    /// mapped type does not allow them. Table, statement and column visits do nothing.
    /// </summary>
    internal sealed class ConditionTypeValidator : ISqlQueryVisitor
    {
        private readonly ColumnTable helper;
        private readonly ColumnTable dataMapHelper;

        /// <summary>
        /// The single-argument form supplies a new ColumnTable as the second lookup table.
        /// </summary>
        public ConditionTypeValidator(ColumnTable helper) : this(helper, new ColumnTable())
        {
        }

        public ConditionTypeValidator(ColumnTable helper, ColumnTable dataMapHelper)
        {
            this.helper = helper;
            this.dataMapHelper = dataMapHelper;
        }

        public void Visit(SqlTable statement)
        {
        }

        public void Visit(SqlStatement statement)
        {
        }

        public void Visit(SqlColumn column)
        {
        }

        public void Visit(SqlConditionNode node)
        {
            if (!(node is SqlCriteria))
                return;
            SqlCriteria sqlCriteria = (SqlCriteria) node;
            // Only criteria with a general column on the left are checked; anything else on the
            // left is skipped without an error.
            if (!(sqlCriteria.GetLeft() is SqlGeneralColumn))
                return;
            SqlColumn left = (SqlColumn) sqlCriteria.GetLeft();
            ColumnInfo column;
            // The second table is consulted only when the left column has a table qualifier and
            // that table is non-empty; in every other case the main table is used.
            if (left.GetTable() == null || this.dataMapHelper.GetCount() == 0)
                column = this.helper.FindColumn(sqlCriteria.GetResolvedLeftName());
            else
                column = this.dataMapHelper.FindColumn(sqlCriteria.GetResolvedLeftName());
            // A column the table's metadata lacks (a child table's column) has no type to check.
            if (column == null)
                return;
            int typeFromName;
            // The data source data type in the column's extra info, when present, takes precedence
            // over the column's data type name.
            if (column.GetExtraInfo("other:datasourcedatatype") != null)
                typeFromName = DataTypeMapper.ToBsonType(column.GetExtraInfo("other:datasourcedatatype"));
            else
                typeFromName = DataTypeMapper.ToBsonType(column.GetDataTypeName());
            // LIKE is accepted only when the mapped type is 2; any other type throws.
            if (sqlCriteria.GetOperator() == ComparisonType.LIKE && typeFromName != 2)
                throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
            // Greater-than and less-than forms are accepted only for type codes 1, 2, 7, 9, 16, 18
            // and 19. Equality and every other operator pass without a type check.
            if (sqlCriteria.GetOperator() == ComparisonType.BIGGER_EQUAL ||
                sqlCriteria.GetOperator() == ComparisonType.BIGGER ||
                (sqlCriteria.GetOperator() == ComparisonType.SMALLER_EQUAL ||
                 sqlCriteria.GetOperator() == ComparisonType.SMALLER))
            {
                bool flag;
                switch (typeFromName)
                {
                    case 1:
                    case 7:
                    case 9:
                    case 16:
                    case 18:
                    case 19:
                        flag = true;
                        break;
                    default:
                        flag = typeFromName == 2;
                        break;
                }

                if (!flag)
                    throw MessageFormatter.CreateException((Exception) null, "This feature has not yet been implemented.", new object[0]);
            }
        }
    }
    /// <summary>
    /// Throws when a statement's table is neither a lookup table nor found by name in the given
    /// collection, unless the connection allows creating tables on insert.
    /// </summary>
    internal sealed class TableExistenceVisitor : ISqlQueryVisitor
    {
        private readonly TableInfoCollection tables;
        private readonly IDataConnection connection;

        public TableExistenceVisitor(TableInfoCollection tables, IDataConnection conn)
        {
            this.tables = tables;
            this.connection = conn;
        }

        public void Visit(SqlTable table)
        {
            bool flag = false;
            try
            {
                // An exception while reading or converting the property leaves flag false, so the
                // existence check still runs.
                flag = DataConvert.ToBoolean(this.connection.GetConnectionProperty("CreateTableOnInsert"), false);
            }
            catch (Exception)
            {
            }

            if (flag)
                return;
            // Tables that TableLookup finds are accepted without consulting the collection.
            if (TableLookup.Find(table, this.connection) != null)
                return;
            try
            {
                // Existence is judged only by whether GetByName throws; a thrown exception is
                // replaced by a "does not exist" error without the original as its cause.
                this.tables.GetByName(table.GetName());
            }
            catch (Exception)
            {
                throw MessageFormatter.CreateException((Exception) null, "The table [{0}] does not exist.", new object[1]
                {
                    table.GetName()
                });
            }
        }

        /// <summary>
        /// Each statement is checked through its table; column and condition visits do nothing.
        /// </summary>
        public void Visit(SqlStatement statement)
        {
            this.Visit(statement.GetTable());
        }

        public void Visit(SqlColumn column)
        {
        }

        public void Visit(SqlConditionNode node)
        {
        }
    }
    /// <summary>
    /// Attaches SqlColumnMeta to each column met directly or as either side of a criterion, unless
    /// the column already has metadata.
    /// </summary>
    internal sealed class ColumnMetadataVisitor : ISqlQueryVisitor
    {
        private readonly IDataConnection connection;
        private readonly string behaviours;
        private readonly string dataSetName;

        public ColumnMetadataVisitor(IDataConnection connection, string resolvingBehaviours, string dataSetName)
        {
            this.connection = connection;
            this.behaviours = resolvingBehaviours;
            this.dataSetName = dataSetName;
        }

        public void Visit(SqlTable table)
        {
        }

        public void Visit(SqlStatement statement)
        {
        }

        public void Visit(SqlColumn column)
        {
            // Columns that already carry metadata keep it, so visiting twice has no further
            // effect.
            if (column.GetMetadata() != null)
                return;
            ColumnInfo columnInfo = null;
            try
            {
                // Each column without metadata makes its own GetColumnTable call: null catalog,
                // behaviours in the schema position and dataSetName as the table name.
                columnInfo = MetadataProvider.GetColumnTable(this.connection, null, this.behaviours, this.dataSetName).FindColumn(column.GetColumnName());
            }
            catch (Exception)
            {
                // If loading or searching the metadata throws, a ColumnInfo is built from the
                // column's name and the fixed values 16 and 2000, so SetMetadata still runs.
                columnInfo = new ColumnInfo(column.GetColumnName(), 16, 2000);
            }

            column.SetMetadata(new SqlColumnMeta(columnInfo));
        }

        public void Visit(SqlConditionNode node)
        {
            if (!(node is SqlCriteria))
                return;
            SqlCriteria node1 = (SqlCriteria) node;
            // Both sides of a criterion are visited when they are columns; literal or other
            // operands are skipped.
            if (node1.GetLeft() is SqlColumn)
                this.Visit((SqlColumn) node1.GetLeft());
            if (!(node1.GetRight() is SqlColumn))
                return;
            this.Visit((SqlColumn) node1.GetRight());
        }
    }
}
