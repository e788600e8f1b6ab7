using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Builds the query document and the projection of a statement.
	/// </summary>
	internal interface IQueryBuilder {
		void Build(SqlStatement statement);
		BsonElement GetQuery();
		BsonElement GetProjection();
	}

	/// <summary>
	/// Builds the find command (filter and projection) of a SELECT.
	/// </summary>
	internal sealed class WireQueryBuilder : IQueryBuilder {
		private readonly IDataConnection connection;
		private readonly ProviderSettings options;
		private BsonElement query;
		private BsonElement projection;

		public WireQueryBuilder(IDataConnection connection, ProviderSettings options) {
			this.connection = connection;
			this.options = options;
		}

		/// <summary>
		/// The find command on the statement's table; named columns (no *) give the projection,
		/// which the command carries too.
		/// </summary>
		public void Build(SqlStatement statement) {
			query = WireProtocol.Element(null, 3, null);
			query.AddChild(WireProtocol.Element("find", 2, statement.GetTableName()));
			projection = null;
			SqlCollection<SqlColumn> columns = statement.GetColumns();
			for (int i = 0; columns != null && i < columns.Size(); i++) {
				if (columns.Get(i) is SqlWildcardColumn) {
					projection = null;
					break;
				}
				if (projection == null) {
					projection = WireProtocol.Element("projection", 3, null);
				}
				projection.AddChild(WireProtocol.Element(columns.Get(i).GetColumnName(), 16, 1));
			}
			if (projection != null) {
				query.AddChild(projection);
			}
		}

		public BsonElement GetQuery() {
			return query;
		}

		public BsonElement GetProjection() {
			return projection;
		}
	}

	/// <summary>
	/// Builds the eval command of a CALL eval(...).
	/// </summary>
	internal sealed class EvalQueryBuilder : IQueryBuilder {
		private readonly IDataConnection connection;
		private readonly ProviderSettings options;
		private BsonElement query;
		private BsonElement projection;

		public EvalQueryBuilder(IDataConnection connection, ProviderSettings options) {
			this.connection = connection;
			this.options = options;
		}

		public void Build(SqlStatement statement) {
			throw new NotImplementedException("issue 9: the built-in procedure eval");
		}

		public BsonElement GetQuery() {
			return query;
		}

		public BsonElement GetProjection() {
			return projection;
		}
	}
}
