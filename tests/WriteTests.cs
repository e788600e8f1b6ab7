/*
 * Tests that write statements built as SQL syntax trees (insert, insert from a select, update,
 * delete, create, drop and a stored-procedure call) run through ConnectionAdapter against a server
 * fixture. Each test seeds the same three documents, opens a connection whose connection string
 * names the database, executes a statement and checks two things: the documents the server now
 * holds, and the result table that Info reads. The helpers Seed, Set and InsertInto build the
 * shared data and the pieces of each statement.
 */
using System;
using System.Collections.Generic;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;

namespace DataAccess.Tests {
	public class WriteTests {
		private static void Seed(ServerFixture f) {
			// Ids 1 to 3 with ages 30, 41 and 52, so a criterion of age > 40 matches only bob and
			// cid.
			f.Server.Insert("db", "people", new BsonDocument { { "_id", 1 }, { "name", "ann" }, { "age", 30 } }, new BsonDocument { { "_id", 2 }, { "name", "bob" }, { "age", 41 } },
				new BsonDocument { { "_id", 3 }, { "name", "cid" }, { "age", 52 } });
		}

		/// <summary>
		/// Pairs a column name, which may be dotted, with the expression used as its VALUES or SET
		/// item.
		/// </summary>
		private static SqlGeneralColumn Set(string column, SqlExpression value) {
			return new SqlGeneralColumn(column, value);
		}

		/// <summary>The LastResultInfo rows: _id, Success, AffectedRows, ErrorStatusCode, ErrorDescription.</summary>
		private static List<object[]> Info(IResultSet result) {
			// Checking the header first means any change to the column order fails every write
			// test before its row checks run.
			Assert.Equal(new[] { "_id", "Success", "AffectedRows", "ErrorStatusCode", "ErrorDescription" }, Array.ConvertAll(result.GetMetadata(), m => m.GetColumnName()));
			return SelectTests.Rows(result);
		}

		[Fact]
		public void InsertValuesWithParametersStoresANestedDocumentWithAGeneratedId() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				ConnectionAdapter c = f.Open("Database=db");
				// INSERT INTO people (name, age, address.city) VALUES (?, :age, 'Oslo')
				SqlInsertStatement insert = new SqlInsertStatement(null);
				insert.SetTable(new SqlTable("people"));
				// Index 0 binds positionally to the first parameter added, the one with a null
				// name.
				insert.GetColumns().Add(Set("name", new SqlValueExpression(0)));
				insert.GetColumns().Add(Set("age", new SqlValueExpression("age", null)));
				// The dotted name is stored as a nested document, which is read back below as
				// stored["address"]["city"].
				insert.GetColumns().Add(Set("address.city", SelectTests.Text("Oslo")));
				QueryParameterCollection parameters = new QueryParameterCollection();
				parameters.Add(new QueryParameter(null, "dan"));
				parameters.Add(new QueryParameter("age", 25));

				List<object[]> info = Info(c.ExecuteQuery(insert, parameters));

				BsonDocument stored = f.Server.Documents("db", "people").Find(d => d["name"] == "dan");
				Assert.Equal(25, stored["age"].AsInt32);
				Assert.Equal("Oslo", stored["address"]["city"].AsString);
				// No _id column was given, so the stored document gets an ObjectId. The info row's
				// first cell is that id as a string, and the other cells are strings or nulls.
				Assert.Equal(new object[] { stored["_id"].AsObjectId.ToString(), "true", "1", null, null }, info[0]);
				Assert.Single(info);
			}
		}

		[Fact]
		public void InsertFromASelectStoresADocumentPerRow() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				ConnectionAdapter c = f.Open("Database=db");
				// INSERT INTO older (who, years) SELECT name, age FROM people WHERE age > 40
				SqlSelectStatement select = SelectTests.Select("people", new SqlGeneralColumn("name"), new SqlGeneralColumn("age"));
				// The select picks bob (41) and cid (52). Its columns map by position: name goes
				// to who and age goes to years.
				select.SetCriteria(SelectTests.Where("age", ComparisonType.BIGGER, new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, 40))));
				SqlInsertStatement insert = new SqlInsertStatement(null);
				insert.SetTable(new SqlTable("older"));
				insert.GetColumns().Add(new SqlGeneralColumn("who"));
				insert.GetColumns().Add(new SqlGeneralColumn("years"));
				insert.SetSelect(select);

				List<object[]> info = Info(c.ExecuteQuery(insert, null));

				List<BsonDocument> stored = f.Server.Documents("db", "older");
				// The stored order follows the order of the selected rows.
				Assert.Equal(new[] { "bob:41", "cid:52" }, stored.ConvertAll(d => d["who"].AsString + ":" + d["years"].AsInt32).ToArray());
				// There is one info row for each inserted document.
				Assert.Equal(2, info.Count);
				Assert.Equal("true", info[1][1]);
			}
		}

		[Fact]
		public void UpdateSetsTheNamedFieldsOfTheMatchingDocuments() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				ConnectionAdapter c = f.Open("Database=db");
				// UPDATE people SET address.city = ?, age = 1 WHERE age > ?
				SqlUpdateStatement update = new SqlUpdateStatement(null);
				update.SetTable(new SqlTable("people"));
				update.GetColumns().Add(Set("address.city", new SqlValueExpression(0)));
				update.GetColumns().Add(Set("age", new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, 1))));
				// Index 1 binds the second parameter (40), and index 0 binds "Rome". Ann, aged 30,
				// is left alone and gets no address field.
				update.SetCriteria(SelectTests.Where("age", ComparisonType.BIGGER, new SqlValueExpression(1)));
				QueryParameterCollection parameters = new QueryParameterCollection();
				parameters.Add(new QueryParameter(null, "Rome"));
				parameters.Add(new QueryParameter(null, 40));

				List<object[]> info = Info(c.ExecuteQuery(update, parameters));

				List<BsonDocument> stored = f.Server.Documents("db", "people");
				Assert.Equal(new[] { "ann:30:-", "bob:1:Rome", "cid:1:Rome" }, stored.ConvertAll(d => d["name"].AsString + ":" + d["age"].AsInt32 + ":" + (d.Contains("address") ? d["address"]["city"].AsString : "-")).ToArray());
				// An update reports a single row with a null _id, and AffectedRows counts both
				// matching documents.
				Assert.Equal(new object[] { null, "true", "2", null, null }, info[0]);
			}
		}

		[Fact]
		public void DeleteRemovesTheMatchingDocuments() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				ConnectionAdapter c = f.Open("Database=db");
				SqlDeleteStatement delete = new SqlDeleteStatement(null);
				delete.SetTable(new SqlTable("people"));
				// The named parameter "who" is bound to "bob", so exactly one document matches.
				delete.SetCriteria(SelectTests.Where("name", ComparisonType.EQUAL, new SqlValueExpression("who", null)));
				QueryParameterCollection parameters = new QueryParameterCollection();
				parameters.Add(new QueryParameter("who", "bob"));

				List<object[]> info = Info(c.ExecuteQuery(delete, parameters));

				Assert.Equal(new[] { "ann", "cid" }, f.Server.Documents("db", "people").ConvertAll(d => d["name"].AsString).ToArray());
				Assert.Equal("1", info[0][2]);
			}
		}

		[Fact]
		public void CreateAndDropACollection() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				ConnectionAdapter c = f.Open("Database=db");
				SqlCreateTableStatement create = new SqlCreateTableStatement(null);
				create.SetTable(new SqlTable("fresh"));
				c.ExecuteQuery(create, null);
				// A created but empty collection comes back as an empty list, which is different
				// from the null returned after the drop below.
				Assert.Empty(f.Server.Documents("db", "fresh"));

				SqlDropStatement drop = new SqlDropStatement(null);
				drop.SetTable(new SqlTable("people"));
				c.ExecuteQuery(drop, null);
				// The drop removed the collection itself, not just its documents.
				Assert.Null(f.Server.Documents("db", "people"));
				// Dropping a missing collection raises the server's message.
				Assert.Contains("ns not found", Assert.ThrowsAny<Exception>(() => c.ExecuteQuery(drop, null)).Message);
			}
		}

		private static SqlInsertStatement InsertInto(string table, int id) {
			SqlInsertStatement insert = new SqlInsertStatement(null);
			insert.SetTable(new SqlTable(table));
			// Only an explicit numeric _id is set, so the same statement serves both the
			// duplicate-key case and the missing-collection case.
			insert.GetColumns().Add(Set("_id", new SqlValueExpression(new SqlValue(SqlValueType.NUMBER, id))));
			return insert;
		}

		[Fact]
		public void InsertIntoAMissingCollectionFailsUnlessCreateTableOnInsert() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				// Without the option, an insert into an absent collection throws and creates
				// nothing.
				Assert.Contains("The table [nowhere] does not exist.", Assert.ThrowsAny<Exception>(() => f.Open("Database=db").ExecuteQuery(InsertInto("nowhere", 9), null)).Message);
				Assert.Null(f.Server.Documents("db", "nowhere"));

				// With CreateTableOnInsert=true, the same statement creates the collection and
				// stores the document.
				f.Open("Database=db;CreateTableOnInsert=true").ExecuteQuery(InsertInto("nowhere", 9), null);
				Assert.Single(f.Server.Documents("db", "nowhere"));
			}
		}

		[Fact]
		public void AWriteFailingOnOneDocumentReportsItsIndexCodeAndMessage() {
			using (ServerFixture f = new ServerFixture()) {
				Seed(f);
				ConnectionAdapter c = f.Open("Database=db");
				// One document: the error is raised.
				Exception error = Assert.ThrowsAny<Exception>(() => c.ExecuteQuery(InsertInto("people", 2), null));
				// Id 2 already exists from Seed, so the only document, at index 0, fails with code
				// 11000.
				Assert.StartsWith("Error Message: index:0, code:11000, errmsg: \"E11000 duplicate key", error.Message);
				// Several (AddDocument): the failed one's row tells its code and message, the others are stored.
				SqlStatement call = new SqlCallSPStatement(new SqlTokenizer("CALL AddDocument('people', '[{\"_id\": 7, \"name\": \"gus\"}, {\"_id\": 1}, {\"name\": \"hal\"}]')"), null);
				List<object[]> info = Info(c.ExecuteQuery(call, null));

				Assert.Equal(new[] { "ann", "bob", "cid", "gus", "hal" }, f.Server.Documents("db", "people").ConvertAll(d => d["name"].AsString).ToArray());
				// Row 0 is the successful insert of id 7.
				Assert.Equal(new object[] { "7", "true", "1", null, null }, info[0]);
				Assert.Equal("false", info[1][1]);
				// The error code and message come back as strings in the failed document's row.
				Assert.Equal("11000", info[1][3]);
				Assert.StartsWith("E11000 duplicate key", (string)info[1][4]);
				// The third document had no _id, so it is stored fifth with a generated ObjectId,
				// and row 2 reports that id.
				Assert.Equal(f.Server.Documents("db", "people")[4]["_id"].AsObjectId.ToString(), info[2][0]);
			}
		}
	}
}
