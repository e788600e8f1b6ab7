namespace App.Serialization {
	/// <summary>
	/// A request to the document database that is not an SQL statement; the command factories send
	/// it to ApiRequestCommand.
	/// </summary>
	internal class ApiRequest {
	}

	/// <summary>
	/// A find on the given collections with a query and a projection, both as JSON text.
	/// </summary>
	internal sealed class DocumentSearchRequest : ApiRequest {
		internal readonly WrappedList<string> collections;
		internal readonly string queryJson;
		internal readonly string projectionJson;
		public DocumentSearchRequest(WrappedList<string> collections, string queryJson, string projectionJson) {
			this.collections = collections;
			this.queryJson = queryJson;
			this.projectionJson = projectionJson;
		}
	}
}
