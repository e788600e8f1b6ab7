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
            // Each request gets a fresh ID from b, and the same ID is registered with c so the
            // reply can be matched to this request.
            Int32 requestID = b.NextRequestId();

            // build select statement
            SqlSelectStatement select = new SqlSelectStatement((Dialect)null);
            select.SetColumns(m);
            select.SetTable(new SqlTable(V));
            IQueryBuilder filter = new WireQueryBuilder(null, L);
            filter.Build(select);

            // create OP_QUERY
            Byte[] query = WireProtocol.Encode(requestID, o, WireProtocol.OpQuery, filter.GetQuery(), filter.GetProjection(), 0, -1, L.cib);
            CommandRequest request = CommandRequest.Create(1, b);
            c.Register(requestID, request);
            b.Send(query);

            // receive
            if (b.GetOptions().LogLevel >= 3)
            {
                // Runs only when the level reported by b.GetOptions() is 3 or higher; it records the query,
                // and the rows are read the same way either way.
                b.LogRequest(requestID, o, V, L.cib, 0, -1);
            }
            WrappedList<BsonElement> arrays = new WrappedList<BsonElement>();
            ResponseParser cursor = ResponseParser.Parse(request, requestID);
            BsonWriter reply = new BsonWriter((ReadOptions)null);
            J(request, reply);
            c.Release(cursor.GetHeader().GetResponseTo());
            // The first reply keeps its rows under the ColumnQuery.g node, while the later replies
            // use ColumnQuery.F.
            BsonElement firstBatchArray = ValueAssigner.FindNodeFor(reply.GetChildren().GetItemAt(0), ColumnQuery.g);
            BsonElement cursorInfo = ValueAssigner.FindNodeFor(reply.GetChildren().GetItemAt(0), ColumnQuery.S);

            // If a reply has no first-batch node, the result is an empty list and no follow-up
            // request is sent.
            if (null == firstBatchArray) { return arrays; }

            ColumnQuery.J(firstBatchArray);
            if (firstBatchArray.GetChildCount() > 0)
            {
                arrays.AddRange(firstBatchArray.GetChildList());
            }

            if (b.GetOptions().LogLevel >= 3)
            {
                // cursorInfo is dereferenced here and below without a null check, so a reply that
                // has a batch node must also carry the node at ColumnQuery.S.
                b.xc(cursor.GetHeader().GetMessageLength(), cursor.GetHeader().GetResponseTo(), DataConvert.tj(String.Concat(cursorInfo.Value), 0L), firstBatchArray.GetChildCount());
            }

            // cursor.id
            Int64 cursorId = DataConvert.tj(String.Concat(cursorInfo.Value), 0L);
            // A cursor ID of 0 means the server has no more rows; every other value is sent back
            // in the next getMore request.
            while (0 != cursorId)
            {
                // receive next batch
                requestID = b.NextRequestId();

                // build OP_GETMORE
                Byte[] getMore = WireProtocol.a(requestID, o, V, cursorId, L.cib, L.q);
                request = CommandRequest.Create(1, b);
                c.Register(requestID, request);
                b.Send(getMore);
                if (b.GetOptions().LogLevel >= 3)
                {
                    b.G(requestID, o, V, cursorId, 0);
                }

                cursor = ResponseParser.Parse(request, requestID);
                reply = new BsonWriter((ReadOptions)null);
                J(request, reply);
                c.Release(cursor.GetHeader().GetResponseTo());
                BsonElement nextBatchArray = ValueAssigner.FindNodeFor(reply.GetChildren().GetItemAt(0), ColumnQuery.F);
                cursorInfo = ValueAssigner.FindNodeFor(reply.GetChildren().GetItemAt(0), ColumnQuery.S);

                // If a reply has no next-batch node, the loop stops even when the last cursor ID
                // was not 0, and the rows gathered so far are returned.
                if (null == nextBatchArray) { break; }

                ColumnQuery.J(nextBatchArray);
                if (nextBatchArray.GetChildCount() > 0)
                {
                    arrays.AddRange(nextBatchArray.GetChildList());
                }

                if (b.GetOptions().LogLevel >= 3)
                {
                    b.xc(cursor.GetHeader().GetMessageLength(), cursor.GetHeader().GetResponseTo(), DataConvert.tj(String.Concat(cursorInfo.Value), 0L), nextBatchArray.GetChildCount());
                }

                // The cursor ID is re-read from every reply, because the server's ID for the next
                // request may differ from the one just sent.
                cursorId = DataConvert.tj(String.Concat(cursorInfo.Value), 0L);
            }

            return arrays;
        }

    }//end-of-<ColumnBatchReader>
}//end-of-FILE
