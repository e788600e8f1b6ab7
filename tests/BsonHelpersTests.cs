/*
 * Runs offline checks of the query helpers with no server: object id generation, GUID byte
 * reordering per layout, recognition of column names, and lookups in a tree of BsonElement nodes
 * built from dotted paths.
 */
using System;
using App.Serialization;
using EvdeFen.Sql;
using MongoDB.Bson;
using Xunit;
using BsonElement = App.Serialization.BsonElement;

namespace DataAccess.Tests
{
	public class BsonHelpersTests
	{
		[Fact]
		public void GeneratesObjectIdStampedWithCreationSeconds()
		{
			// The id's timestamp has one-second resolution, so it is bracketed by Unix seconds
			// read before and after generation.
			long before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string id = QueryHelpers.GenerateObjectId();
			long after = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

			Assert.Matches("^[0-9a-f]{24}$", id);
			Assert.InRange(new ObjectId(id).Timestamp, before, after);
		}

		[Theory]
		[InlineData("DOTNET", GuidRepresentation.CSharpLegacy)]
		[InlineData("JAVA", GuidRepresentation.JavaLegacy)]
		[InlineData("PYTHON", GuidRepresentation.PythonLegacy)]
		[InlineData("NETLOCAL", GuidRepresentation.Standard)]
		public void ReordersStandardGuidBytesIntoLayout(string layout, GuidRepresentation representation)
		{
			Guid guid = Guid.Parse("00010203-0405-0607-0809-0a0b0c0d0e0f");
			byte[] standard = GuidConverter.ToBytes(guid, GuidRepresentation.Standard);

			// The driver's GuidConverter supplies the expected bytes for each representation, and
			// each layout name is parsed into GuidLayout. The NETLOCAL row expects the standard
			// order unchanged.
			Assert.Equal(GuidConverter.ToBytes(guid, representation), QueryHelpers.ReorderGuidBytes(standard, (GuidLayout)Enum.Parse(typeof(GuidLayout), layout)));
		}

		private static SqlSelectStatement Select(params SqlColumn[] columns)
		{
			SqlSelectStatement select = new SqlSelectStatement(new Dialect());
			foreach (SqlColumn column in columns) {
				select.GetColumns().Add(column);
			}
			return select;
		}

		[Fact]
		public void ChecksPrefixedAndAggregateColumns()
		{
			Assert.False(QueryHelpers.HasPrefixedColumnNames(Select(new SqlGeneralColumn("ab"), new SqlGeneralColumn("a"))));
			Assert.True(QueryHelpers.HasPrefixedColumnNames(Select(new SqlGeneralColumn("a"), new SqlGeneralColumn("b"))));
			SqlFormulaColumn count = new SqlFormulaColumn("count", null, new SqlCollection<SqlExpression>());
			// A formula column named "count" in lower case is expected to count as an aggregate,
			// while a plain column named SUM is not.
			Assert.True(QueryHelpers.HasColumnMatching(Select(new SqlGeneralColumn("a"), count), QueryHelpers.AggregateFunctionNames));
			Assert.False(QueryHelpers.HasColumnMatching(Select(new SqlGeneralColumn("SUM")), QueryHelpers.AggregateFunctionNames));
		}

		[Fact]
		public void BuildsPathTreesAndLooksUpValues()
		{
			BsonElement root = new BsonElement();
			// Type codes follow BSON, where 16 is a 32-bit integer and 2 is a string. The
			// intermediate nodes checked below are expected to get 3 (embedded document) for a,
			// and 4 (array) for list, whose child is named 0.
			NodeTreeHelper.FillNodeTree(FieldSpec.Create("a.b.c", "x"), root, 16, 5);
			NodeTreeHelper.FillNodeTree(FieldSpec.Create("a.list.0", "y"), root, 2, "first");
			BsonElement copy = NodeTreeHelper.CloneTree(root);

			BsonElement a = copy.FindChildByName("a");
			// The clone's children must point at the clone, not at the original root.
			Assert.Same(copy, a.Parent);
			Assert.Equal(3, a.TypeCode);
			Assert.Equal(4, a.FindChildByName("list").TypeCode);

			object[] values = new object[3];
			FieldSpec leaf = FieldSpec.Create("a.b.c", "c");
			leaf.Index = 0;
			FieldSpec document = FieldSpec.Create("a.b", "b");
			document.Index = 1;
			FieldSpec missing = FieldSpec.Create("a.zz", "zz");
			missing.Index = 2;
			values[2] = "old";
			// The leaf gives its value 5, the document node a.b gives its JSON text {"c":5}, and
			// the missing path overwrites "old" with null.
			ValueAssigner.AssignValue(values, copy, leaf, false, false);
			ValueAssigner.AssignValue(values, copy, document, false, false);
			ValueAssigner.AssignValue(values, copy, missing, false, false);

			Assert.Equal(new object[] { 5, "{\"c\":5}", null }, values);
			Assert.Equal("first", ValueAssigner.FindNodeFor(copy, FieldSpec.Create("a.list.0", "y")).Value);
		}
	}
}
