using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Runs an ApiRequest (such as a DocumentSearchRequest) that is not an SQL statement.
	/// </summary>
	internal sealed class ApiRequestCommand : IDataCommand {
		private readonly ApiRequest apiRequest;
		public ApiRequestCommand(IDataConnection connection, DataContext context, ApiRequest apiRequest) : base(connection, context, null, null) {
			this.apiRequest = apiRequest;
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: API request");
		}
	}

	internal sealed class ApiRequestBasicCommand : IDataCommand {
		private readonly ApiRequest apiRequest;
		public ApiRequestBasicCommand(IDataConnection connection, DataContext context, ApiRequest apiRequest) : base(connection, context, null, null) {
			this.apiRequest = apiRequest;
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 9: API request (basic)");
		}
	}
}
