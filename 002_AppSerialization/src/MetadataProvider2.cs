using System;
using System.Collections.Generic;
using System.Data.Common;

using EvdeFen.Sql;


namespace App.Serialization
{
    // Meta-Data Provider for MongoDB
    internal sealed class MetadataProvider2 : DataTypeMapper
    {
        // ======================================================================
        // Private members
        // ======================================================================
        private readonly DataTypeMapper metadata;

        // ======================================================================
        // Constructor(s)
        // ======================================================================
        public MetadataProvider2(DataContext connection, String dbalias) : base(connection, dbalias)
        {
            // This inner provider does the column work; this class only picks which query it
            // should use.
            metadata = new DefaultMetadataProvider(context, catalogName);
        }

        // ======================================================================
        // Public methods
        // ======================================================================
        // override
        protected internal override TableInfo[] GetViews(String catalog)
        {
            // Servers older than 3.4, judging by the Major and Minor version parts, return an empty list
            // without sending any request.
            if (options.Version.Major < 3 || (3 == options.Version.Major && options.Version.Minor < 4))
            {
                return new TableInfo[0];
            }
            else
            {
                QueryRequest request = new QueryRequest(catalog, WireProtocol.CommandCollection, options.SlaveOk);
                request.Query = WireProtocol.ListCollectionsCommand(options.Version.Major);
                request.Limit = -1;

                // List of Views
                WrappedList<String> views = new WrappedList<String>();

                // The same names are given twice in each FieldSpec.CreateMany call; index 0 is ok, 1 is
                // code, 2 is errmsg and 3 is cursor.id.
                FieldSpec[] statusFields = FieldSpec.CreateMany("ok, code, errmsg, cursor.id",
                                                       "ok, code, errmsg, cursor.id");
                FieldSpec firstBatch = FieldSpec.Create("cursor.firstBatch", "cursor.firstBatch");
                FieldSpec nextBatch = FieldSpec.Create("cursor.nextBatch", "cursor.nextBatch");
                // The four empty entries shift name and type to indexes 4 and 5, just after the
                // four status fields.
                FieldSpec[] viewFields = FieldSpec.CreateMany(",,,,name,type", ",,,,name,type");
                IDocumentQuery firstQuery = new DocumentQuery(options, firstBatch, viewFields, statusFields);
                IDocumentQuery nextQuery = new DocumentQuery(options, nextBatch, viewFields, statusFields);
                // statusFields.Length - 1 is 3, the index of cursor.id, which the reader uses to
                // fetch the following batches.
                IResponseReader reader = new ResponseReader(context, request, firstQuery, nextQuery, (statusFields.Length - 1));
                while (reader.Next())
                {
                    // A row whose ok flag fails is passed to context.LogMessage with its code and message, and
                    // reading goes on instead of throwing.
                    if (!DataTypeMapper.IsOk(reader, 0))
                    {
                        context.LogMessage(MessageFormatter.Format("Error code: [{0}] - \"{1}\".", reader.GetValue(1), reader.GetValue(2)), 0);
                    }
                    else
                    {
                        String tableType = (String)reader.GetValue(5);
                        // Only entries whose type is VIEW are kept; ordinary collections are left
                        // out.
                        if (DataConvert.EqualsIgnoreCase("VIEW", tableType))
                        {
                            views.Add((String)reader.GetValue(4));
                        }
                    }
                }

                TableInfo[] tables = new TableInfo[views.GetItemCount()];
                for (Int32 i = 0; i < tables.Length; i++)
                {
                    String tableName = views.GetItemAt(i);
                    TableInfo table = new TableInfo(catalogName, catalog, tableName, "VIEW", null, null, false, DataTypeMapper.ViewExtraInfo);
                    tables[i] = table;
                }
                
                return tables;
            }
        }

        // override
        protected internal override ColumnInfo[] GetColumns(String cataNM, String tableName)
        {
            ColumnQueryBase mapping;
            // A preset column query in columnQuery takes priority over the choice based on options.RowScanDepth.
            if (null != columnQuery)
            {
                mapping = columnQuery;
            }
            else
            {
                // When options.RowScanDepth is -1 the rows are read with the cursor-based reader, and any other
                // value uses the plain ColumnQuery.
                if (-1 == options.RowScanDepth)
                {
                    mapping = new ColumnBatchReader(context, cataNM, tableName) ;
                }
                else
                {
                    mapping = new ColumnQuery(context, cataNM, tableName);
                }
            }
            // The query must be handed to the inner provider before GetColumns is called, since
            // that call uses it.
            metadata.SetSource(mapping);

            return metadata.GetColumns(cataNM, tableName);
        }

        // override
        protected internal override ColumnInfo[] GetColumnsForStatement(String catalog, Object statement)
        {
            SqlStatement sql = (SqlStatement)statement;
            ColumnQueryBase mapping;
            if (null != columnQuery)
            {
                mapping = columnQuery;
            }
            else
            {
                if (-1 == options.RowScanDepth)
                {
                    mapping = new ColumnBatchReader(context, catalog, sql.GetTableName(), sql.GetColumns());
                }
                else
                {
                    mapping = new ColumnQuery(context, catalog, sql.GetTableName(), sql.GetColumns());
                }
            }
            metadata.SetSource(mapping);

            return metadata.GetColumnsForStatement(catalog, statement);
        }

    }//end-of-<MetadataProvider2>
}//end-of-FILE
