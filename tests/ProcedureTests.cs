/*
 * Runs stored procedures as CALL statements against a seeded people collection and checks their
 * result rows. GetDocument and SearchDocument read documents as JSON text, and eval runs a
 * JavaScript function with bound and literal arguments. An unknown name is refused, and
 * CreateSchema writes a schema file. Parameters are passed positionally through ? markers in the
 * order given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class ProcedureTests {
		/// <summary>
		/// One id shared by the whole class, so SearchDocument can be asked for bob's document by
		/// its string form.
		/// </summary>
		private static readonly ObjectId Bob = ObjectId.GenerateNewId();

		private static ConnectionAdapter Open(ServerFixture f) {
			// Three people aged 30, 41 and 52; only bob's id is kept, the others get fresh ids.
			f.Server.Insert("db", "people", new BsonDocument { { "_id", ObjectId.GenerateNewId() }, { "name", "ann" }, { "age", 30 } },
				new BsonDocument { { "_id", Bob }, { "name", "bob" }, { "age", 41 } }, new BsonDocument { { "_id", ObjectId.GenerateNewId() }, { "name", "cid" }, { "age", 52 } });
			return f.Open("Database=db");
		}

		internal static SqlStatement Call(string text) {
			// Parses the whole CALL text, procedure name and argument list, into one statement.
			return new SqlCallSPStatement(new SqlTokenizer(text), null);
		}

		private static QueryParameterCollection Parameters(params object[] values) {
			QueryParameterCollection parameters = new QueryParameterCollection();
			foreach (object value in values) {
				// A null name makes each parameter positional, bound to the ? markers in order.
				parameters.Add(new QueryParameter(null, value));
			}
			return parameters;
		}

		[Fact]
		public void GetDocumentFindsByQueryJsonWithAProjection() {
			using (ServerFixture f = new ServerFixture()) {
				ConnectionAdapter c = Open(f);
				// The ? takes the filter age > 40, which matches bob (41) and cid (52); the
				// projection keeps name and drops _id.
				List<object[]> rows = SelectTests.Rows(c.ExecuteQuery(Call("CALL GetDocument('people', ?, '{\"name\": 1, \"_id\": 0}')"), Parameters("{\"age\": {\"$gt\": 40}}")));

				// Spaces are stripped so the check does not hang on how the JSON text is spaced.
				Assert.Equal(new[] { "{\"name\":\"bob\"}", "{\"name\":\"cid\"}" }, rows.ConvertAll(r => ((string)r[0]).Replace(" ", "")).ToArray());
			}
		}

		[Fact]
		public void SearchDocumentGivesTheDocumentWithTheId() {
			using (ServerFixture f = new ServerFixture()) {
				ConnectionAdapter c = Open(f);
				List<object[]> rows = SelectTests.Rows(c.ExecuteQuery(Call("CALL SearchDocument('people', ?)"), Parameters(Bob.ToString())));

				Assert.Single(rows);
				Assert.Contains("\"bob\"", (string)rows[0][0]);
			}
		}

		[Fact]
		public void EvalGivesTheFunctionsValueForItsArgumentsAndRaisesItsError() {
			using (ServerFixture f = new ServerFixture()) {
				ConnectionAdapter c = Open(f);
				// a is the bound 2 and b the literal 'x', so in JavaScript a + b gives the string
				// 2x and b + "!" gives x!. The returned object's keys become the column names,
				// spaces included.
				IResultSet result = c.ExecuteQuery(Call("CALL eval('function (a, b) { return { \"the sum\": a + b, text: b + \"!\" }; }', ?, 'x')"), Parameters(2));
				List<object[]> rows = SelectTests.Rows(result);

				Assert.Equal(new[] { "the sum", "text" }, Array.ConvertAll(result.GetMetadata(), m => m.GetColumnName()));
				Assert.Equal(new object[] { "2x", "x!" }, rows[0]);
				// Both arguments are numbers here, so the sum is 7, read back as the string 7.
				Assert.Equal("7", SelectTests.Rows(c.ExecuteQuery(Call("CALL eval('function (a, b) { return a + b; }', 3, 4)"), null))[0][0]);

				// The message the function throws must survive into the exception the caller sees.
				Exception error = Assert.ThrowsAny<Exception>(() => c.ExecuteQuery(Call("CALL eval('function () { throw new Error(\"no luck\"); }')"), null));
				Assert.Contains("no luck", error.Message);
			}
		}

		[Fact]
		public void AnUnknownProcedureIsAStatementThatIsNotSupported() {
			using (ServerFixture f = new ServerFixture()) {
				Exception error = Assert.Throws<App.Serialization.DataException>(() => f.Open("Database=db").ExecuteQuery(Call("CALL NoSuchProcedure('books')"), null));
				// The message names the procedure but not its arguments.
				Assert.Contains("The query 'CALL NoSuchProcedure' is not supported.", error.Message);
			}
		}

		[Fact]
		public void CreateSchemaWritesAFileWithTheCollectionsColumnsAtAPathOrAPlainFileName() {
			using (ServerFixture f = new ServerFixture()) {
				ConnectionAdapter c = Open(f);
				// One target is a full temp path and the other a bare file name, which
				// File.ReadAllText below resolves against the process's working directory.
				string file = Path.Combine(Path.GetTempPath(), "y1-schema-" + Guid.NewGuid().ToString("N") + ".rsd");
				string plain = "y1-schema-" + Guid.NewGuid().ToString("N") + ".rsd";
				try {
					c.ExecuteQuery(Call("CALL CreateSchema('people', ?)"), Parameters(file));
					c.ExecuteQuery(Call("CALL CreateSchema('people', ?)"), Parameters(plain));

					string schema = File.ReadAllText(file);
					Assert.Contains("<attr name=\"_id\"", schema);
					Assert.Contains("<attr name=\"name\"", schema);
					Assert.Contains("<attr name=\"age\"", schema);
					Assert.Contains("<api:set attr=\"collection\" value=\"people\"/>", schema);
					// Both calls must write the same schema for the same collection.
					Assert.Equal(schema, File.ReadAllText(plain));
				} finally {
					// File.Delete does nothing for a file that was never made, so cleanup runs
					// even if a call failed.
					File.Delete(file);
					File.Delete(plain);
				}
			}
		}
	}
}
