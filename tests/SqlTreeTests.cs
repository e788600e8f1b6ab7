/*
 * Exercises the statement tree in two ways: TableClauseModifier hands each table of a statement to
 * a visitor, and the placeholders of a parsed CALL are bound by position. TableRecorder keeps the
 * names in visiting order. The second test binds the arguments, evaluates them, then clones the
 * parser to show that the copy is independent of later binding.
 */
using System;
using System.Collections.Generic;
using App.Serialization;
using EvdeFen.Sql;
using Xunit;

namespace DataAccess.Tests {
	public class SqlTreeTests {
		/// <summary>
		/// Appends each visited table's name, and the tests read Names after VisitStatement
		/// returns.
		/// </summary>
		private sealed class TableRecorder : TableVisitor {
			public List<string> Names = new List<string>();
			public void VisitTable(SqlStatement statement, SqlTable table) {
				Names.Add(table.GetName());
			}
		}

		[Fact]
		public void TableClauseModifierVisitsEveryTableOfASelectAndTheTableOfAnInsert() {
			// SELECT * FROM a, b JOIN c ON b.id = c.id
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable("a"));
			SqlTable b = new SqlTable("b");
			// The table c hangs off b's join rather than the statement's table list, yet it is
			// visited right after b.
			b.SetJoin(new SqlJoin(new SqlTable("c"), new SqlCriteria(new SqlGeneralColumn("id"), ComparisonType.EQUAL, new SqlGeneralColumn("id"))));
			select.GetTables().Add(b);
			TableRecorder recorder = new TableRecorder();
			new TableClauseModifier(recorder).VisitStatement(select);
			Assert.Equal(new[] { "a", "b", "c" }, recorder.Names);

			SqlInsertStatement insert = new SqlInsertStatement(null);
			insert.SetTable(new SqlTable("docs"));
			recorder = new TableRecorder();
			// For an insert only the target table is visited.
			new TableClauseModifier(recorder).VisitStatement(insert);
			Assert.Equal(new[] { "docs" }, recorder.Names);

			// A statement without a table visits nothing.
			recorder = new TableRecorder();
			new TableClauseModifier(recorder).VisitStatement(new SqlCallSPStatement(new SqlTokenizer("CALL f ()"), null));
			Assert.Empty(recorder.Names);
		}

		[Fact]
		public void CallTextBindsItsPlaceholdersByPosition() {
			SqlParser parser = new SqlParser("CALL GetDocument (?, 'it''s', ?)", new SqlCallSPStatement(new SqlTokenizer("CALL GetDocument (?, 'it''s', ?)"), null), StatementType.CALL);
			SqlCallSPStatement call = (SqlCallSPStatement)parser.GetStatement();
			Assert.Equal("GetDocument", call.GetSPName());
			QueryParameterCollection parameters = new QueryParameterCollection();
			parameters.Add(new QueryParameter("a", "coll"));
			parameters.Add(new QueryParameter("b", 7));
			SqlCollection<SqlValueExpression> arguments = call.GetParameterList();
			for (int i = 0; i < arguments.Size(); i++) {
				// Each ? takes the next parameter in order regardless of its name, so the first
				// gets "coll" and the third gets 7. The quoted literal is no placeholder and
				// evaluates with its doubled quote undone.
				arguments.Get(i).Bind(parameters);
			}
			Assert.Equal("coll", arguments.Get(0).Evaluate().GetValueAsString(null));
			Assert.Equal("it's", arguments.Get(1).Evaluate().GetValueAsString(null));
			Assert.Equal(7, arguments.Get(2).Evaluate().GetOriginalValue());
			// A clone is deep: binding the original again leaves the copy's values as they were.
			SqlParser copy = (SqlParser)parser.Clone();
			QueryParameterCollection others = new QueryParameterCollection();
			others.Add(new QueryParameter("a", "other"));
			arguments.Get(0).Bind(others);
			Assert.Equal("coll", copy.GetStatement().GetParameterList().Get(0).Evaluate().GetValueAsString(null));
			// An unfinished argument list is a syntax error.
			Assert.Throws<System.Data.SyntaxErrorException>(() => new SqlCallSPStatement(new SqlTokenizer("CALL f (?,"), null));
		}
	}
}
