using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Rewrites a cloned parse tree in place for the "collection" setting.
	/// </summary>
	internal sealed class QueryModifier {
		private readonly string collection;
		public QueryModifier(ColumnTable columns, string collection) {
			this.collection = collection;
		}
		/// <summary>
		/// With a "collection" setting, the statement's table becomes that collection (same
		/// schema, alias and join); without one the statement stays as it is.
		/// </summary>
		public void Modify(SqlParser parser) {
			SqlStatement statement = parser.GetStatement();
			SqlTable table = statement.GetTable();
			if (DataConvert.IsNullOrEmpty(collection) || table == null) {
				return;
			}
			SqlTable renamed = new SqlTable(table.GetCatalog(), table.GetSchema(), collection);
			renamed.SetAlias(table.GetAlias());
			renamed.SetJoin(table.GetJoin());
			statement.SetTable(renamed);
		}
	}
}
