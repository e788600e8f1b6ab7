using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// A data access that says beforehand whether it can run a query (a select) or a write
	/// (insert, update, delete).
	/// </summary>
	internal interface IQueryEvaluation {
		IQueryEvaluationResult CanExecute(SQLQuery query);
		IQueryEvaluationResult CanExecuteCUD(SQLQuery query);
	}

	/// <summary>
	/// The answer of an IQueryEvaluation.
	/// </summary>
	internal interface IQueryEvaluationResult {
	}

	/// <summary>
	/// The select can be run: holds the query.
	/// </summary>
	internal sealed class SelectEvaluationResult : IQueryEvaluationResult {
		private readonly SQLQuery query;

		public SelectEvaluationResult(SQLQuery query) {
			this.query = query;
		}
	}

	/// <summary>
	/// The answer for a write: what the write can yield (ResultInfo.None when it cannot run).
	/// </summary>
	internal sealed class UpdateEvaluationResult : IQueryEvaluationResult {
		private readonly ResultInfo info;

		public UpdateEvaluationResult(ResultInfo info) {
			this.info = info;
		}
	}

	/// <summary>
	/// What a write can yield; None: nothing, the write is not supported.
	/// </summary>
	internal sealed class ResultInfo {
		public static readonly ResultInfo None = new ResultInfo();

		private ResultInfo() {
		}
	}
}
