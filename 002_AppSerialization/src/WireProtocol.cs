/*
 * Builds MongoDB OP_QUERY request messages as byte arrays. Encode writes the 16-byte header, the
 * flags, the full collection name, skip and limit, then the query and the optional projection.
 * ToBson serializes each of those documents. Document trees are BsonElement nodes made by Element,
 * each holding a name, a BSON type code and a value, and WriteValue turns each node into writer
 * calls according to its type code, recursing into children. A command such as getMore is itself
 * an OP_QUERY on the $cmd collection, so EncodeGetMore builds a command tree and hands it to
 * Encode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace App.Serialization {
	/// <summary>
	/// Builds the wire messages of the document-database protocol: OP_QUERY messages whose query
	/// and projection are BsonElement trees, written as BSON.
	/// </summary>
	internal static class WireProtocol {
		/// <summary>The collection that commands are sent to.</summary>
		public const string CommandCollection = "$cmd";
		private const int OP_QUERY = 2004;
		// OP_QUERY flag bit 2: a secondary may answer.
		private const int SlaveOkFlag = 4;

		/// <summary>
		/// An OP_QUERY message on database.collection; flag sets SlaveOk. A null projection is left
		/// out.
		/// </summary>
		public static byte[] Encode(int requestId, string database, string collection, BsonElement query, BsonElement projection, int skip, int limit, bool flag) {
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			// The length field is written as 0 for now, because the size is only known once the
			// body is written; the last step overwrites it.
			writer.Write(0);
			writer.Write(requestId);
			// responseTo is 0 because this is a request, not a reply.
			writer.Write(0);
			writer.Write(OP_QUERY);
			writer.Write(flag ? SlaveOkFlag : 0);
			// fullCollectionName is a cstring: UTF-8 bytes followed by one 0 byte.
			// BinaryWriter.Write(byte[]) writes raw bytes with no length prefix, so the terminator
			// is added by hand.
			writer.Write(Encoding.UTF8.GetBytes(database + "." + collection));
			writer.Write((byte)0);
			writer.Write(skip);
			writer.Write(limit);
			writer.Write(ToBson(query));
			if (projection != null) {
				writer.Write(ToBson(projection));
			}
			writer.Flush();
			byte[] message = stream.ToArray();
			// The first four bytes get the total length, header included; a 60-byte message
			// carries 60 there.
			BitConverter.GetBytes(message.Length).CopyTo(message, 0);
			return message;
		}

		/// <summary>A getMore request for a cursor: the getMore command on database.$cmd.</summary>
		public static byte[] EncodeGetMore(int requestId, string database, string collection, long cursorId, bool flag, int batchSize) {
			BsonElement command = Element(null, 3, null);
			command.AddChild(Element("getMore", 18, cursorId));
			command.AddChild(Element("collection", 2, collection));
			if (batchSize > 0) {
				command.AddChild(Element("batchSize", 16, batchSize));
			}
			// numberToReturn -1 asks for one document and no open cursor, which fits the single
			// reply document of a command.
			return Encode(requestId, database, CommandCollection, command, null, 0, -1, flag);
		}

		/// <summary>The listCollections command (with a cursor, as servers from 3.0 take it).</summary>
		public static BsonElement ListCollectionsCommand(int serverMajor) {
			BsonElement command = Element(null, 3, null);
			command.AddChild(Element("listCollections", 16, 1));
			command.AddChild(Element("cursor", 3, null));
			return command;
		}

		/// <summary>A node of a document tree.</summary>
		internal static BsonElement Element(string name, int typeCode, object value) {
			BsonElement element = new BsonElement();
			element.Name = name;
			element.TypeCode = (byte)typeCode;
			element.Value = value;
			return element;
		}

		/// <summary>The BSON bytes of a document node.</summary>
		internal static byte[] ToBson(BsonElement document) {
			MemoryStream stream = new MemoryStream();
			// The writer is disposed before the bytes are taken; MemoryStream.ToArray still
			// returns them even if the stream was closed.
			using (BsonBinaryWriter writer = new BsonBinaryWriter(stream)) {
				WriteValue(writer, document);
			}
			return stream.ToArray();
		}

		/// <summary>
		/// Number values go through Convert with the invariant culture, so a value given as the
		/// text "1.5" converts the same in every locale.
		/// </summary>
		private static void WriteValue(BsonBinaryWriter writer, BsonElement element) {
			object value = element.Value;
			CultureInfo invariant = CultureInfo.InvariantCulture;
			switch (element.TypeCode) {
				case 1: writer.WriteDouble(Convert.ToDouble(value, invariant)); break;
				case 3:
				case 4:
					// Array children are written without names, because the writer numbers them
					// itself; document children need WriteName before each value.
					bool array = element.TypeCode == 4;
					if (array) {
						writer.WriteStartArray();
					} else {
						writer.WriteStartDocument();
					}
					for (int index = 0; index < element.GetChildCount(); index++) {
						BsonElement child = element.GetChildAt(index);
						if (!array) {
							writer.WriteName(child.Name);
						}
						WriteValue(writer, child);
					}
					if (array) {
						writer.WriteEndArray();
					} else {
						writer.WriteEndDocument();
					}
					break;
				// A binary value arrives as base64 text and is decoded here, and Subtype gives its
				// BSON binary subtype.
				case 5: writer.WriteBinaryData(new BsonBinaryData(Convert.FromBase64String((string)value), (BsonBinarySubType)element.Subtype)); break;
				case 6: writer.WriteUndefined(); break;
				case 7: writer.WriteObjectId(ObjectId.Parse((string)value)); break;
				case 8: writer.WriteBoolean(Convert.ToBoolean(value, invariant)); break;
				case 9: writer.WriteDateTime(Convert.ToInt64(value, invariant)); break;
				case 10: writer.WriteNull(); break;
				case 11: writer.WriteRegularExpression(new BsonRegularExpression((string)value)); break;
				case 13: writer.WriteJavaScript((string)value); break;
				case 14: writer.WriteSymbol((string)value); break;
				case 16: writer.WriteInt32(Convert.ToInt32(value, invariant)); break;
				case 17: writer.WriteTimestamp(Convert.ToInt64(value, invariant)); break;
				case 18: writer.WriteInt64(Convert.ToInt64(value, invariant)); break;
				case 19: writer.WriteDecimal128(new Decimal128(Convert.ToDecimal(value, invariant))); break;
				case 127: writer.WriteMaxKey(); break;
				case 255: writer.WriteMinKey(); break;
				// Any other code, 2 (string) among them, writes the value as invariant text, so
				// the double 1.5 becomes "1.5".
				default: writer.WriteString(Convert.ToString(value, invariant)); break;
			}
		}
	}
}
