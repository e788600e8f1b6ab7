using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// Visitor of a statement: Accept calls it for the statement, each table, each column and
	/// each condition node.
	/// </summary>
	internal interface ISqlQueryVisitor {
		void Visit(SqlTable table);

		void Visit(SqlStatement statement);

		void Visit(SqlColumn column);

		void Visit(SqlConditionNode node);
	}
}
