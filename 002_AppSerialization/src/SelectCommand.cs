using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// SELECT on a table mapped by TableLookup (a child table of a collection).
	/// </summary>
	internal sealed class SelectCommand : IDataCommand {
		public SelectCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 8: SELECT on a table-lookup table");
		}
	}

	/// <summary>
	/// SELECT on a collection that is not a source view.
	/// </summary>
	internal sealed class ViewSelectCommand : IDataCommand {
		private readonly bool recursiveEvalEnabled;
		private readonly bool flag;
		public ViewSelectCommand(IDataConnection connection, DataContext context, SqlStatement statement, QueryParameterCollection parameters, bool recursiveEvalEnabled = false, bool flag = false) : base(connection, context, statement, parameters) {
			this.recursiveEvalEnabled = recursiveEvalEnabled;
			this.flag = flag;
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 8: view SELECT");
		}
	}

	/// <summary>
	/// SELECT with DISTINCT, GROUP BY or aggregate functions.
	/// </summary>
	internal sealed class DistinctCommand : IDataCommand {
		public DistinctCommand(IDataConnection connection, DataContext context, SqlQueryStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 8: DISTINCT, GROUP BY and aggregates");
		}
	}

	/// <summary>
	/// SELECT COUNT(...) alone, when EnableAggregateCount is on.
	/// </summary>
	internal sealed class CountAggregationCommand : IDataCommand {
		public CountAggregationCommand(IDataConnection connection, DataContext context, SqlQueryStatement statement, QueryParameterCollection parameters) : base(connection, context, statement, parameters) {
		}
		protected internal override IResultSet Execute() {
			throw new NotImplementedException("issue 8: COUNT aggregation");
		}
	}
}
