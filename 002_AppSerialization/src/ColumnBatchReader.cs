using System;

using EvdeFen.Sql     ;

namespace App.Serialization
{
    // Reads the rows of a query in batches through a server-side cursor.
    internal sealed class ColumnBatchReader : ColumnQuery
    {
        // ======================================================================
        // Constructor(s)
        // ======================================================================
        public ColumnBatchReader(DataContext dr, String database, String command) : base(dr, database, command)
        {
        }
        public ColumnBatchReader(DataContext dr, String database, String collection, SqlCollection<SqlColumn> columns) : base(dr, database, collection, columns)
        {
        }

        // ======================================================================
        // Public methods
        // ======================================================================
        // override
        protected internal override WrappedList<BsonElement> ReadRows()
        {
            // Each request gets a fresh ID from context, and context.Exchange reads the reply to that ID.
            Int32 requestID = context.NextRequestId();

            // build select statement
            SqlSelectStatement select = new SqlSelectStatement(null);
            select.SetColumns(columns);
            select.SetTable(new SqlTable(collection));
            IQueryBuilder filter = new WireQueryBuilder(null, settings);
            filter.Build(select);

            // create OP_QUERY
            Byte[] query = WireProtocol.Encode(requestID, database, WireProtocol.CommandCollection, filter.GetQuery(), filter.GetProjection(), 0, -1, settings.SlaveOk);
            if (context.GetOptions().LogLevel >= 3)
            {
                // Runs only when the level reported by context.GetOptions() is 3 or higher; it records the query,
                // and the rows are read the same way either way.
                context.LogRequest(requestID, database, collection, settings.SlaveOk, 0, -1);
            }
            WrappedList<BsonElement> arrays = new WrappedList<BsonElement>();
            BsonElement reply = context.Exchange(requestID, query);
            // The first reply keeps its rows under the ColumnQuery.FirstBatch node, while the later replies
            // use ColumnQuery.NextBatch.
            BsonElement firstBatchArray = ValueAssigner.FindNodeFor(reply, ColumnQuery.FirstBatch);
            BsonElement cursorInfo = ValueAssigner.FindNodeFor(reply, ColumnQuery.CursorId);

            // If a reply has no first-batch node, the result is an empty list and no follow-up
            // request is sent.
            if (null == firstBatchArray) { return arrays; }

            ColumnQuery.ClearItemNames(firstBatchArray);
            if (firstBatchArray.GetChildCount() > 0)
            {
                arrays.AddRange(firstBatchArray.GetChildList());
            }

            // cursor.id: cursorInfo is dereferenced here and below without a null check, so a reply
            // that has a batch node must also carry the node at ColumnQuery.CursorId.
            Int64 cursorId = DataConvert.ToLong(String.Concat(cursorInfo.Value), 0L);
            // A cursor ID of 0 means the server has no more rows; every other value is sent back
            // in the next getMore request.
            while (0 != cursorId)
            {
                // receive next batch
                requestID = context.NextRequestId();

                // build OP_GETMORE
                Byte[] getMore = WireProtocol.EncodeGetMore(requestID, database, collection, cursorId, settings.SlaveOk, settings.GetMoreBatchSize);
                if (context.GetOptions().LogLevel >= 3)
                {
                    context.LogGetMore(requestID, database, collection, cursorId, 0);
                }

                reply = context.Exchange(requestID, getMore);
                BsonElement nextBatchArray = ValueAssigner.FindNodeFor(reply, ColumnQuery.NextBatch);
                cursorInfo = ValueAssigner.FindNodeFor(reply, ColumnQuery.CursorId);

                // If a reply has no next-batch node, the loop stops even when the last cursor ID
                // was not 0, and the rows gathered so far are returned.
                if (null == nextBatchArray) { break; }

                ColumnQuery.ClearItemNames(nextBatchArray);
                if (nextBatchArray.GetChildCount() > 0)
                {
                    arrays.AddRange(nextBatchArray.GetChildList());
                }

                // The cursor ID is re-read from every reply, because the server's ID for the next
                // request may differ from the one just sent.
                cursorId = DataConvert.ToLong(String.Concat(cursorInfo.Value), 0L);
            }

            return arrays;
        }

    }//end-of-<ColumnBatchReader>
}//end-of-FILE
