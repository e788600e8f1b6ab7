using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Runs an ApiRequest (such as a DocumentSearchRequest) that is not an SQL statement: a find on
	/// the request's (first) collection with its query as filter and its projection; one column,
	/// DOCUMENT, each found document as JSON text.
	/// </summary>
	internal sealed class ApiRequestCommand : IDataCommand {
		private readonly ApiRequest apiRequest;
		public ApiRequestCommand(IDataConnection connection, DataContext context, ApiRequest apiRequest) : base(connection, context, null, null) {
			this.apiRequest = apiRequest;
		}
		protected internal override IResultSet Execute() {
			DocumentSearchRequest search = (DocumentSearchRequest)apiRequest;
			string collection = search.collections.GetItemAt(0);
			BsonElement find = WireProtocol.Element(null, 3, null);
			find.AddChild(WireProtocol.Element("find", 2, collection));
			BsonElement filter = BsonElement.Parse(search.queryJson);
			filter.Name = "filter";
			find.AddChild(filter);
			BsonElement projection = BsonElement.Parse(search.projectionJson);
			if (projection.GetChildCount() > 0) {
				projection.Name = "projection";
				find.AddChild(projection);
			}
			if (Options.BatchSize > 0) {
				find.AddChild(WireProtocol.Element("batchSize", 16, Options.BatchSize));
			}
			Request = new QueryRequest(DatabaseName, collection, Options.BatchSize);
			Request.Query = find;
			Request.Limit = -1;
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			columns.Add(new SqlFormulaColumn("DOCUMENT", "DOCUMENT", null));
			return Cursors.Open(this, new ColumnInfo[] { new ColumnInfo("DOCUMENT", DataTypeEnum.String, 0) }, Cursors.Fields(columns, Options));
		}
	}
}
