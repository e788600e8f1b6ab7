/*
 * Tests two readers. ConfigFileParser reports the sections, keys and values of a config file to an
 * IConfigSink and follows include commands. BsonWriter decodes BSON bytes, fed in small chunks so
 * documents, elements and multi-byte values split across writes, and the decoded tree is checked
 * field by field. BsonElement.Parse reads mongo shell style JSON with helpers such as ObjectId,
 * ISODate and Timestamp into the same element tree, where values come back as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Serialization;
using MongoDB.Bson;
using BsonElement = App.Serialization.BsonElement;
using Xunit;

namespace DataAccess.Tests
{
	public class ReadersTests
	{
		/// <summary>
		/// Turns each sink callback into one string, [name, ], k:key or v:value, so a whole parse
		/// can be compared as one ordered list.
		/// </summary>
		private sealed class RecordingSink : IConfigSink
		{
			public List<string> Events = new List<string>();
			public void BeginSection(string sectionName) { Events.Add("[" + sectionName); }
			public void EndSection() { Events.Add("]"); }
			public void SetKey(string key) { Events.Add("k:" + key); }
			public void SetValue(string value) { Events.Add("v:" + value); }
		}

		/// <summary>
		/// Writes part.conf and main.conf to a new temp folder, parses main.conf and deletes the
		/// folder even if parsing throws.
		/// </summary>
		private static List<string> ParseConfig(string main, string part)
		{
			string dir = Path.Combine(Path.GetTempPath(), "cfg" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try {
				File.WriteAllText(Path.Combine(dir, "part.conf"), part);
				File.WriteAllText(Path.Combine(dir, "main.conf"), main);
				RecordingSink sink = new RecordingSink();
				new ConfigFileParser(sink).ParseFile(Path.Combine(dir, "main.conf"));
				return sink.Events;
			} finally {
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void ParsesConfigFileWithSectionsGroupsCommentsAndInclude()
		{
			// Before é come 18 + 7 + 2 + 985 + 1 + 10 = 1023 bytes, so its two UTF-8 bytes sit at
			// offsets 1023 and 1024, the last byte of one read and the first of the next.
			List<string> events = ParseConfig(
				// The filler puts the two bytes of the final character on both sides of the 1024-byte read.
				"include part.conf\n[main]\n# " + new string('x', 985) + "\nname = caf\u00e9\ngroup = {\n  inner=1\n}\n[second]\nk=v",
				"[inc]\nx = 1\n");
			// The included file's section comes first, the comment line gives no event, and the
			// brace group shows as a nameless [ with its own ] inside main.
			Assert.Equal(new[] { "[inc", "k:x", "v:1", "]", "[main", "k:name", "v:caf\u00e9", "k:group", "[", "k:inner", "v:1", "]", "]",
				"[second", "k:k", "v:v", "]" }, events);
		}

		[Fact]
		public void MissingIncludeFileOrFolderIsSkippedAndTheRestIsRead()
		{
			// Both a missing file and a missing folder are passed over; part.conf is written empty
			// and never included.
			foreach (string command in new[] { "include nothere.conf", "includedir nothere" }) {
				List<string> events = ParseConfig(command + "\n[main]\na = 1\n", "");
				Assert.Equal(new[] { "[main", "k:a", "v:1", "]" }, events);
			}
		}

		/// <summary>
		/// Feeds the bytes in chunks of the given size, the last chunk shorter when the length is
		/// not a multiple, and returns the decoded top-level documents.
		/// </summary>
		private static WrappedList<BsonElement> Decode(byte[] bytes, int chunk)
		{
			BsonWriter writer = new BsonWriter();
			for (int i = 0; i < bytes.Length; i += chunk) {
				writer.WriteBytes(bytes, i, Math.Min(chunk, bytes.Length - i));
			}
			return writer.GetChildren();
		}

		[Fact]
		public void DecodesBsonFedInSmallChunksIntoTree()
		{
			ObjectId id = ObjectId.GenerateNewId();
			BsonDocument first = new BsonDocument {
				{ "s", "text" }, { "i", 7 }, { "l", 8L }, { "d", 1.5 }, { "m", new Decimal128(1.25m) }, { "b", true },
				{ "n", BsonNull.Value }, { "o", id }, { "bin", new BsonBinaryData(new byte[] { 1, 2, 3 }, BsonBinarySubType.UserDefined) },
				{ "dt", new BsonDateTime(1577934245678L) }, { "ts", new BsonTimestamp(5, 6) },
				{ "doc", new BsonDocument("a", new BsonDocument("b", 1)) }, { "arr", new BsonArray { 1, "two" } }
			};
			byte[] one = first.ToBson();
			byte[] two = new BsonDocument("x", 2).ToBson();
			// Two documents back to back check that the decoder finds where the first ends and
			// starts the second.
			byte[] bytes = new byte[one.Length + two.Length];
			one.CopyTo(bytes, 0);
			two.CopyTo(bytes, one.Length);

			// Three-byte chunks split length prefixes, names and 8-byte values across separate
			// writes.
			WrappedList<BsonElement> docs = Decode(bytes, 3);

			Assert.Equal(2, docs.GetItemCount());
			BsonElement doc = docs.GetItemAt(0);
			// Type codes are the BSON ones: 3 document, 18 64-bit integer, 10 null, 4 array.
			Assert.Equal(3, doc.TypeCode);
			Assert.Equal(13, doc.GetChildCount());
			Assert.Equal("text", doc.FindChildByName("s").Value);
			Assert.Equal(7, doc.FindChildByName("i").Value);
			Assert.Equal(18, doc.FindChildByName("l").TypeCode);
			Assert.Equal(8L, doc.FindChildByName("l").Value);
			Assert.Equal(1.5, doc.FindChildByName("d").Value);
			Assert.Equal(1.25m, doc.FindChildByName("m").Value);
			Assert.Equal(true, doc.FindChildByName("b").Value);
			Assert.Equal(10, doc.FindChildByName("n").TypeCode);
			Assert.Null(doc.FindChildByName("n").Value);
			Assert.Equal(id.ToString(), doc.FindChildByName("o").Value);
			// Binary data comes back as base64 text of the bytes 1, 2, 3, with the user-defined
			// subtype 0x80.
			Assert.Equal("AQID", doc.FindChildByName("bin").Value);
			Assert.Equal(0x80, doc.FindChildByName("bin").Subtype);
			Assert.Equal(1577934245678L, doc.FindChildByName("dt").Value);
			// A timestamp is one 64-bit value with 5 in the high 32 bits and 6 in the low,
			// 21474836486.
			Assert.Equal((5L << 32) | 6L, doc.FindChildByName("ts").Value);
			Assert.Equal(1, doc.FindChildByName("doc").FindChildByName("a").FindChildByName("b").Value);
			BsonElement arr = doc.FindChildByName("arr");
			Assert.Equal(4, arr.TypeCode);
			Assert.Equal("two", arr.FindChildByName("1").Value);
			Assert.Equal(2, docs.GetItemAt(1).FindChildByName("x").Value);
		}

		[Fact]
		public void TruncatedOrGarbledBsonFailsWithTheCatalogueError()
		{
			byte[] doc = new BsonDocument { { "a", "long enough text" }, { "b", 1 } }.ToBson();
			// The 12 bytes are the length, the type byte, the name a with its terminator, the
			// string's 4-byte length and one byte of its text. The prefix is rewritten to 12, so
			// only the cut string gives it away.
			byte[] truncated = new byte[12];
			Array.Copy(doc, truncated, truncated.Length);
			BitConverter.GetBytes(truncated.Length).CopyTo(truncated, 0);
			byte[] garbled = (byte[])doc.Clone();
			// Byte 4 is the first element's type byte, right after the length prefix.
			garbled[4] = 0x30;

			foreach (byte[] bytes in new[] { truncated, garbled }) {
				// Both cases raise the same DataException message, whatever the point of failure.
				DataException error = Assert.Throws<DataException>(() => Decode(bytes, 5));
				Assert.Equal("The BSON message is invalid.", error.Message);
			}
		}

		[Fact]
		public void ParsesShellJsonIntoTreeWithBsonTypes()
		{
			// Unlike decoded BSON, parsed values are kept as text: the date becomes its
			// millisecond count, the int32 5 the string 5 and true the string true.
			BsonElement root = BsonElement.Parse("{ _id: ObjectId(\"5f0000000000000000000001\"), when: ISODate(\"2020-01-02T03:04:05.678Z\"),"
				+ " n: NumberLong(12), bin: BinData(4, \"AAEC\"), re: /ab,c/, t: true , z: null , k: 5 , ts: Timestamp(1, 2),"
				+ " sub: { s: 'x', arr: [1, 2.5] } }");

			Assert.Equal(3, root.TypeCode);
			Assert.Equal(7, root.FindChildByName("_id").TypeCode);
			Assert.Equal("5f0000000000000000000001", root.FindChildByName("_id").Value);
			Assert.Equal(9, root.FindChildByName("when").TypeCode);
			Assert.Equal("1577934245678", root.FindChildByName("when").Value);
			Assert.Equal(18, root.FindChildByName("n").TypeCode);
			BsonElement bin = root.FindChildByName("bin");
			Assert.Equal(5, bin.TypeCode);
			Assert.Equal(4, bin.Subtype);
			Assert.Equal("AAEC", bin.Value);
			Assert.Equal(11, root.FindChildByName("re").TypeCode);
			Assert.Equal("ab,c", root.FindChildByName("re").Value);
			Assert.Equal(8, root.FindChildByName("t").TypeCode);
			Assert.Equal("true", root.FindChildByName("t").Value);
			Assert.Equal(10, root.FindChildByName("z").TypeCode);
			Assert.Equal(16, root.FindChildByName("k").TypeCode);
			Assert.Equal("5", root.FindChildByName("k").Value);
			Assert.Equal(17, root.FindChildByName("ts").TypeCode);
			// Timestamp(1, 2) is 1 in the high 32 bits and 2 in the low, 4294967298 as text.
			Assert.Equal(((1L << 32) | 2L).ToString(), root.FindChildByName("ts").Value);
			BsonElement sub = root.FindChildByName("sub");
			Assert.Equal(3, sub.TypeCode);
			Assert.Equal(2, sub.FindChildByName("s").TypeCode);
			BsonElement arr = sub.FindChildByName("arr");
			Assert.Equal(4, arr.TypeCode);
			Assert.Equal(1, arr.FindChildByName("1").TypeCode);
			Assert.Equal("2.5", arr.FindChildByName("1").Value);
		}

		[Fact]
		public void ParsesShellJsonArraysWithQuotesRegexesAndNoSpuriousItems()
		{
			// Commas, brackets, colons and parentheses inside quotes or a regex must not split
			// items, and the trailing comma in [1, 2,] must not add a third.
			BsonElement root = BsonElement.Parse("{ a: ['x,y', \"b]c\", /r,e/, true , 'p(' ], e: [], t: [1, 2,], s: ':(', k: 1 }");

			BsonElement a = root.FindChildByName("a");
			Assert.Equal(5, a.GetChildCount());
			Assert.Equal("x,y", a.FindChildByName("0").Value);
			Assert.Equal("b]c", a.FindChildByName("1").Value);
			Assert.Equal(11, a.FindChildByName("2").TypeCode);
			Assert.Equal("r,e", a.FindChildByName("2").Value);
			Assert.Equal(8, a.FindChildByName("3").TypeCode);
			Assert.Equal("p(", a.FindChildByName("4").Value);
			Assert.Equal(0, root.FindChildByName("e").GetChildCount());
			Assert.Equal(2, root.FindChildByName("t").GetChildCount());
			Assert.Equal(":(", root.FindChildByName("s").Value);
			Assert.Equal("1", root.FindChildByName("k").Value);
		}
	}
}
