using System;
using System.Globalization;
using System.IO;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace App.Serialization {
	/// <summary>
	/// Decodes a stream of BSON documents given in chunks of any size. Bytes of a document that has
	/// not fully arrived are kept until the rest comes. For every element the sink gets
	/// BeginElement(name, type), the value event or the child elements, and CloseElement(name); each
	/// top-level document is an element of type 3 with a null name. Text forms: ObjectId as 24 hex
	/// digits, binary as base64, a regex as its pattern; dates are milliseconds since 1970 and
	/// timestamps (seconds &lt;&lt; 32 | increment).
	/// </summary>
	internal sealed class BsonDecoder {
		private ReadOptions sink;
		private byte[] pending = new byte[0];
		private int pendingCount;
		private int currentType;
		private int currentSubtype;

		public BsonDecoder(ReadOptions sink) {
			this.sink = sink;
		}

		public int GetCurrentType() {
			return currentType;
		}

		public int GetCurrentSubtype() {
			return currentSubtype;
		}

		public void Feed(byte[] buffer, int offset, int count) {
			if (pendingCount + count > pending.Length) {
				Array.Resize(ref pending, Math.Max(pendingCount + count, 2 * pending.Length));
			}
			Buffer.BlockCopy(buffer, offset, pending, pendingCount, count);
			pendingCount += count;
			int start = 0;
			while (pendingCount - start >= 4) {
				int length = BitConverter.ToInt32(pending, start);
				if (length < 5) {
					throw Invalid();
				}
				if (pendingCount - start < length) {
					break;
				}
				DecodeDocument(start, length);
				start += length;
			}
			Buffer.BlockCopy(pending, start, pending, 0, pendingCount - start);
			pendingCount -= start;
		}

		private void DecodeDocument(int start, int length) {
			try {
				using (BsonBinaryReader reader = new BsonBinaryReader(new MemoryStream(pending, start, length, false))) {
					currentType = 3;
					sink.BeginElement(null, 3);
					reader.ReadStartDocument();
					ReadElements(reader, false);
					reader.ReadEndDocument();
					sink.CloseElement(null);
				}
			} catch (DataException) {
				throw;
			} catch (Exception) {
				throw Invalid();
			}
		}

		private void ReadElements(BsonBinaryReader reader, bool isArray) {
			BsonType type;
			int index = 0;
			while ((type = reader.ReadBsonType()) != BsonType.EndOfDocument) {
				// Inside an array the reader skips the stored names; the items are named by their index.
				string name = isArray ? (index++).ToString(CultureInfo.InvariantCulture) : reader.ReadName();
				currentType = (int)type;
				currentSubtype = 0;
				sink.BeginElement(name, currentType);
				switch (type) {
				case BsonType.Double:
					sink.WriteDouble(reader.ReadDouble());
					break;
				case BsonType.String:
					sink.WriteName(reader.ReadString());
					break;
				case BsonType.Document:
					reader.ReadStartDocument();
					ReadElements(reader, false);
					reader.ReadEndDocument();
					break;
				case BsonType.Array:
					reader.ReadStartArray();
					ReadElements(reader, true);
					reader.ReadEndArray();
					break;
				case BsonType.Binary:
					BsonBinaryData data = reader.ReadBinaryData();
					currentSubtype = (int)data.SubType;
					sink.WriteName(Convert.ToBase64String(data.Bytes));
					break;
				case BsonType.Undefined:
					reader.ReadUndefined();
					sink.WriteReference(currentType, null);
					break;
				case BsonType.ObjectId:
					sink.WriteName(reader.ReadObjectId().ToString());
					break;
				case BsonType.Boolean:
					sink.WriteBoolean(reader.ReadBoolean());
					break;
				case BsonType.DateTime:
					sink.WriteInt64(reader.ReadDateTime());
					break;
				case BsonType.Null:
					reader.ReadNull();
					sink.WriteReference(currentType, null);
					break;
				case BsonType.RegularExpression:
					sink.WriteName(reader.ReadRegularExpression().Pattern);
					break;
				case BsonType.JavaScript:
					sink.WriteName(reader.ReadJavaScript());
					break;
				case BsonType.Symbol:
					sink.WriteName(reader.ReadSymbol());
					break;
				case BsonType.JavaScriptWithScope:
					// The code is the value and the scope's variables are the children.
					sink.WriteName(reader.ReadJavaScriptWithScope());
					reader.ReadStartDocument();
					ReadElements(reader, false);
					reader.ReadEndDocument();
					break;
				case BsonType.Int32:
					sink.WriteInt32(reader.ReadInt32());
					break;
				case BsonType.Timestamp:
					sink.WriteInt64(reader.ReadTimestamp());
					break;
				case BsonType.Int64:
					sink.WriteInt64(reader.ReadInt64());
					break;
				case BsonType.Decimal128:
					// NaN and the infinities have no decimal form and are given as null.
					Decimal128 value = reader.ReadDecimal128();
					sink.WriteDecimal(Decimal128.IsNaN(value) || Decimal128.IsInfinity(value) ? (decimal?)null : Decimal128.ToDecimal(value));
					break;
				case BsonType.MinKey:
					reader.ReadMinKey();
					sink.WriteReference(currentType, null);
					break;
				case BsonType.MaxKey:
					reader.ReadMaxKey();
					sink.WriteReference(currentType, null);
					break;
				default:
					throw Invalid();
				}
				sink.CloseElement(name);
			}
		}

		private static DataException Invalid() {
			return ErrorCatalog.CreateError(Localizer.CurrentLanguage, "The BSON message is invalid.");
		}
	}
}
