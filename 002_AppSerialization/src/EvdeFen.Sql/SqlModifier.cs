using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// The clause a modifier is working in.
	/// </summary>
	internal enum CLAUSE_TYPE {
		NONE,
		TABLE
	}

	/// <summary>
	/// Told about each table a TableClauseModifier visits.
	/// </summary>
	internal interface TableVisitor {
		void VisitTable(SqlStatement statement, SqlTable table);
	}

	/// <summary>
	/// Base of the statement rewriters: each Visit returns the part to keep in the place of the
	/// part visited.
	/// </summary>
	internal abstract class SqlModifier {
		protected CLAUSE_TYPE _clause;

		/// <summary>
		/// Visits each item of the collection and puts the result in its place.
		/// </summary>
		protected SqlCollection<T> Visit<T>(SqlCollection<T> items) {
			for (int i = 0; i < items.Size(); i++) {
				object item = items.Get(i);
				if (item is SqlTable) {
					items.Set(i, (T)(object)Visit((SqlTable)item));
				}
			}
			return items;
		}

		/// <summary>
		/// Visits the table joined to this one, if any, and keeps the result as the joined table.
		/// </summary>
		protected virtual SqlTable Visit(SqlTable table) {
			SqlJoin join = table.GetJoin();
			if (join != null) {
				join.SetTable(Visit(join.GetTable()));
			}
			return table;
		}
	}
}
