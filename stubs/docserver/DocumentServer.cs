// Stand-in, not a real database: a small document-database server for the tests and the example. It listens on a
// loopback address, speaks the MongoDB wire protocol as the library writes it (OP_QUERY to "<db>.$cmd" in, OP_REPLY
// out), keeps databases and collections in memory and computes every answer from the stored documents. Only the
// commands and operators the library sends are answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jint;
using Jint.Native;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace DocServer {
	public sealed class DocumentServer : IDisposable {
		private const int OP_REPLY = 1;
		private const int DefaultBatch = 101;
		private readonly object sync = new object();
		// database -> collection -> collection data
		private readonly Dictionary<string, Dictionary<string, Collection>> databases = new Dictionary<string, Dictionary<string, Collection>>();
		private readonly Dictionary<long, Cursor> cursors = new Dictionary<long, Cursor>();
		private readonly List<TcpClient> clients = new List<TcpClient>();
		private long nextCursorId = 1000;
		private int nextReplyId = 1;
		private TcpListener listener;

		public string Address { get; private set; }
		public int Port { get; private set; }

		private sealed class Collection {
			public readonly List<BsonDocument> Documents = new List<BsonDocument>();
			public string ViewOn;
			public BsonArray Pipeline;
		}

		private sealed class Cursor {
			public string Namespace;
			public List<BsonDocument> Rest;
		}

		/// <summary>A port of 0 takes a free one; <see cref="Port"/> tells which after <see cref="Start"/>.</summary>
		public DocumentServer(string address, int port) {
			Address = address;
			Port = port;
		}

		public void Start() {
			listener = new TcpListener(IPAddress.Parse(Address), Port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		public void Stop() {
			listener?.Stop();
			lock (clients) {
				foreach (var client in clients) {
					client.Close();
				}
				clients.Clear();
			}
		}

		public void Dispose() {
			Stop();
		}

		/// <summary>Seeds documents straight into the store (tests use it to prepare data).</summary>
		public void Insert(string database, string collection, params BsonDocument[] documents) {
			lock (sync) {
				GetOrCreate(database, collection).Documents.AddRange(documents.Select(d => d.DeepClone().AsBsonDocument));
			}
		}

		/// <summary>The stored documents of a collection (copies), or null when it does not exist.</summary>
		public List<BsonDocument> Documents(string database, string collection) {
			lock (sync) {
				var found = Find(database, collection);
				return found == null ? null : found.Documents.Select(d => d.DeepClone().AsBsonDocument).ToList();
			}
		}

		private void AcceptLoop() {
			while (true) {
				TcpClient client;
				try {
					client = listener.AcceptTcpClient();
				}
				catch (Exception) {
					return;
				}
				lock (clients) {
					clients.Add(client);
				}
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private void Serve(TcpClient client) {
			try {
				using (client) {
					var stream = client.GetStream();
					while (true) {
						byte[] header = ReadExactly(stream, 16);
						if (header == null) {
							return;
						}
						int length = BitConverter.ToInt32(header, 0);
						int requestId = BitConverter.ToInt32(header, 4);
						byte[] body = ReadExactly(stream, length - 16);
						if (body == null) {
							return;
						}
						byte[] reply = Handle(requestId, body);
						stream.Write(reply, 0, reply.Length);
					}
				}
			}
			catch (IOException) {
			}
			catch (ObjectDisposedException) {
			}
		}

		private static byte[] ReadExactly(Stream stream, int count) {
			var buffer = new byte[count];
			int read = 0;
			while (read < count) {
				int n = stream.Read(buffer, read, count - read);
				if (n <= 0) {
					return null;
				}
				read += n;
			}
			return buffer;
		}

		/// <summary>An OP_QUERY: a command on "<db>.$cmd", else a query on the collection (its failure flagged, with $err).</summary>
		private byte[] Handle(int requestId, byte[] body) {
			var reader = new BinaryReader(new MemoryStream(body));
			// The flags, numberToSkip and numberToReturn are read and dropped, and a projection
			// after the query is never read. A plain collection query therefore gets every match
			// in one reply with cursor id 0, unlike a MongoDB server, which applies all of these
			// and can leave a cursor open.
			reader.ReadInt32();
			string ns = ReadCString(reader);
			reader.ReadInt32();
			reader.ReadInt32();
			var query = ReadDocument(reader);
			int dot = ns.IndexOf('.');
			string database = ns.Substring(0, dot), collection = ns.Substring(dot + 1);
			if (collection == "$cmd") {
				BsonDocument answer;
				try {
					answer = RunCommand(database, query);
				}
				catch (Exception ex) {
					answer = Error(ex.Message, 1);
				}
				return Reply(requestId, 0, 0, new List<BsonDocument> { answer });
			}
			try {
				return Reply(requestId, 0, 0, Select(database, collection, query, null, null, 0, 0));
			}
			catch (Exception ex) {
				return Reply(requestId, 2, 0, new List<BsonDocument> { new BsonDocument { { "$err", ex.Message }, { "code", 2 } } });
			}
		}

		private byte[] Reply(int responseTo, int flags, long cursorId, List<BsonDocument> documents) {
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			writer.Write(0);
			writer.Write(Interlocked.Increment(ref nextReplyId));
			writer.Write(responseTo);
			writer.Write(OP_REPLY);
			writer.Write(flags);
			writer.Write(cursorId);
			writer.Write(0);
			writer.Write(documents.Count);
			foreach (var document in documents) {
				writer.Write(document.ToBson());
			}
			writer.Flush();
			byte[] bytes = stream.ToArray();
			BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
			return bytes;
		}

		private static string ReadCString(BinaryReader reader) {
			var bytes = new List<byte>();
			byte b;
			while ((b = reader.ReadByte()) != 0) {
				bytes.Add(b);
			}
			return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
		}

		private static BsonDocument ReadDocument(BinaryReader reader) {
			int length = reader.ReadInt32();
			reader.BaseStream.Position -= 4;
			return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(length));
		}

		private static BsonDocument Ok(BsonDocument document) {
			document["ok"] = 1.0;
			return document;
		}

		private static BsonDocument Error(string message, int code) {
			return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code } };
		}

		private Collection Find(string database, string collection) {
			return databases.TryGetValue(database, out var collections) && collections.TryGetValue(collection, out var found) ? found : null;
		}

		private Collection GetOrCreate(string database, string collection) {
			if (!databases.TryGetValue(database, out var collections)) {
				databases[database] = collections = new Dictionary<string, Collection>();
			}
			if (!collections.TryGetValue(collection, out var found)) {
				collections[collection] = found = new Collection();
			}
			return found;
		}

		/// <summary>The documents of a collection or view (a view runs its pipeline over its source).</summary>
		private List<BsonDocument> Source(string database, string collection) {
			var found = Find(database, collection);
			if (found == null) {
				return new List<BsonDocument>();
			}
			if (found.ViewOn != null) {
				return Query.Aggregate(Source(database, found.ViewOn), found.Pipeline);
			}
			return found.Documents.Select(d => d.DeepClone().AsBsonDocument).ToList();
		}

		private List<BsonDocument> Select(string database, string collection, BsonDocument filter, BsonDocument sort, BsonDocument projection, int skip, int limit) {
			lock (sync) {
				IEnumerable<BsonDocument> rows = Source(database, collection).Where(d => Query.Matches(d, filter));
				if (sort != null && sort.ElementCount > 0) {
					rows = Query.Sort(rows, sort);
				}
				rows = rows.Skip(skip);
				if (limit > 0) {
					rows = rows.Take(limit);
				}
				return rows.Select(d => Query.Project(d, projection)).ToList();
			}
		}

		private long OpenCursor(string ns, List<BsonDocument> documents) {
			lock (sync) {
				long id = ++nextCursorId;
				cursors[id] = new Cursor { Namespace = ns, Rest = documents };
				return id;
			}
		}

		private List<BsonDocument> TakeBatch(long id, int size, out long nextId) {
			lock (sync) {
				var cursor = cursors[id];
				// Without a batch size, every batch holds at most 101 documents, getMore batches
				// too. A MongoDB server caps only the first batch at 101 and fills later batches
				// up to its reply size limit. Cursors here also stay open until drained, where a
				// server times idle ones out.
				int take = size <= 0 ? DefaultBatch : size;
				var batch = cursor.Rest.Take(take).ToList();
				cursor.Rest = cursor.Rest.Skip(take).ToList();
				if (cursor.Rest.Count == 0) {
					cursors.Remove(id);
					nextId = 0;
				}
				else {
					nextId = id;
				}
				return batch;
			}
		}

		private BsonDocument CursorAnswer(string ns, List<BsonDocument> documents, int batchSize) {
			long id = OpenCursor(ns, documents);
			var batch = TakeBatch(id, batchSize, out long nextId);
			return Ok(new BsonDocument { { "cursor", new BsonDocument { { "id", nextId }, { "ns", ns }, { "firstBatch", new BsonArray(batch) } } } });
		}

		private static int Int(BsonDocument command, string name, int fallback) {
			return command.Contains(name) && command[name].IsNumeric ? command[name].ToInt32() : fallback;
		}

		private BsonDocument RunCommand(string database, BsonDocument command) {
			string name = command.GetElement(0).Name;
			BsonValue argument = command[0];
			switch (name) {
			case "buildInfo":
				// The version is fixed at 3.6.0, whereas a real server reports its own build.
				return Ok(new BsonDocument { { "version", "3.6.0" }, { "versionArray", new BsonArray { 3, 6, 0, 0 } } });
			case "listDatabases":
				lock (sync) {
					return Ok(new BsonDocument { { "databases", new BsonArray(databases.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => new BsonDocument("name", k))) } });
				}
			case "listCollections": {
				List<BsonDocument> list;
				lock (sync) {
					list = databases.TryGetValue(database, out var collections)
						? collections.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => new BsonDocument { { "name", c.Key }, { "type", c.Value.ViewOn == null ? "collection" : "view" } }).ToList()
						: new List<BsonDocument>();
				}
				return CursorAnswer(database + ".$cmd.listCollections", list, 0);
			}
			case "find": {
				string collection = argument.AsString;
				var rows = Select(database, collection, command.Contains("filter") ? command["filter"].AsBsonDocument : null,
					command.Contains("sort") ? command["sort"].AsBsonDocument : null,
					command.Contains("projection") ? command["projection"].AsBsonDocument : null,
					Int(command, "skip", 0), Int(command, "limit", 0));
				if (command.Contains("singleBatch") && command["singleBatch"].ToBoolean()) {
					return Ok(new BsonDocument { { "cursor", new BsonDocument { { "id", 0L }, { "ns", database + "." + collection }, { "firstBatch", new BsonArray(rows) } } } });
				}
				return CursorAnswer(database + "." + collection, rows, Int(command, "batchSize", 0));
			}
			case "getMore": {
				long id = argument.ToInt64();
				string ns;
				lock (sync) {
					if (!cursors.ContainsKey(id)) {
						return Error("cursor id " + id + " not found", 43);
					}
					ns = cursors[id].Namespace;
				}
				// A cursor is read only from the database it belongs to.
				if (!ns.StartsWith(database + ".", StringComparison.Ordinal)) {
					return Error("Requested getMore on namespace '" + database + "." + command["collection"].AsString + "', but cursor belongs to a different namespace " + ns, 13);
				}
				var batch = TakeBatch(id, Int(command, "batchSize", 0), out long nextId);
				return Ok(new BsonDocument { { "cursor", new BsonDocument { { "id", nextId }, { "ns", ns }, { "nextBatch", new BsonArray(batch) } } } });
			}
			case "count": {
				// count here ignores limit and skip, which a MongoDB server applies to the number
				// it returns.
				var rows = Select(database, argument.AsString, command.Contains("query") ? command["query"].AsBsonDocument : null, null, null, 0, 0);
				return Ok(new BsonDocument { { "n", rows.Count } });
			}
			case "aggregate": {
				List<BsonDocument> rows;
				lock (sync) {
					rows = Query.Aggregate(Source(database, argument.AsString), command["pipeline"].AsBsonArray);
				}
				return CursorAnswer(database + "." + argument.AsString, rows, Int(command["cursor"].AsBsonDocument, "batchSize", 0));
			}
			case "insert":
				return Insert(database, argument.AsString, command["documents"].AsBsonArray);
			case "update":
				return Update(database, argument.AsString, command["updates"].AsBsonArray);
			case "delete":
				return Delete(database, argument.AsString, command["deletes"].AsBsonArray);
			case "create":
				lock (sync) {
					if (Find(database, argument.AsString) != null) {
						return Error("collection already exists", 48);
					}
					var created = GetOrCreate(database, argument.AsString);
					if (command.Contains("viewOn")) {
						created.ViewOn = command["viewOn"].AsString;
						created.Pipeline = command.Contains("pipeline") ? command["pipeline"].AsBsonArray : new BsonArray();
					}
					return Ok(new BsonDocument());
				}
			case "drop":
				lock (sync) {
					if (Find(database, argument.AsString) == null) {
						return Error("ns not found", 26);
					}
					databases[database].Remove(argument.AsString);
					return Ok(new BsonDocument { { "ns", database + "." + argument.AsString } });
				}
			case "eval":
				return Eval(argument.AsBsonJavaScript.Code, command["args"].AsBsonArray);
			default:
				return Error("no such command: '" + name + "'", 59);
			}
		}

		/// <summary>Inserts the documents (unordered: each is tried); a duplicate _id is a write error.</summary>
		private BsonDocument Insert(string database, string collection, BsonArray documents) {
			var writeErrors = new BsonArray();
			int n = 0;
			lock (sync) {
				var target = GetOrCreate(database, collection);
				// Every document is tried even after a duplicate, as if ordered were false. A
				// MongoDB server stops an ordered insert, its default, at the first error.
				for (int i = 0; i < documents.Count; i++) {
					var document = documents[i].AsBsonDocument;
					if (!document.Contains("_id")) {
						document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
					}
					if (target.Documents.Any(d => d.Contains("_id") && Query.Compare(d["_id"], document["_id"]) == 0)) {
						writeErrors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + database + "." + collection + " index: _id_ dup key: { _id: " + document["_id"].ToJson() + " }" } });
						continue;
					}
					target.Documents.Add(document);
					n++;
				}
			}
			var answer = Ok(new BsonDocument { { "n", n } });
			if (writeErrors.Count > 0) {
				answer["writeErrors"] = writeErrors;
			}
			return answer;
		}

		private BsonDocument Update(string database, string collection, BsonArray updates) {
			int n = 0;
			lock (sync) {
				var target = GetOrCreate(database, collection);
				for (int i = 0; i < updates.Count; i++) {
					var update = updates[i].AsBsonDocument;
					var filter = update["q"].AsBsonDocument;
					var change = update["u"].AsBsonDocument;
					// upsert is ignored, so a filter that matches nothing changes nothing, where a
					// MongoDB server would insert a document.
					bool multi = update.Contains("multi") && update["multi"].ToBoolean();
					var matching = target.Documents.Where(d => Query.Matches(d, filter)).ToList();
					if (!multi) {
						matching = matching.Take(1).ToList();
					}
					foreach (var document in matching) {
						Query.Apply(document, change);
						n++;
					}
				}
			}
			return Ok(new BsonDocument("n", n));
		}

		private BsonDocument Delete(string database, string collection, BsonArray deletes) {
			int n = 0;
			lock (sync) {
				var target = Find(database, collection);
				foreach (BsonDocument delete in deletes) {
					if (target == null) {
						break;
					}
					// Each statement's limit is ignored and every match removed. On a MongoDB
					// server a limit of 1 removes only the first match.
					var matching = target.Documents.Where(d => Query.Matches(d, delete["q"].AsBsonDocument)).ToList();
					foreach (var document in matching) {
						target.Documents.Remove(document);
						n++;
					}
				}
			}
			return Ok(new BsonDocument { { "n", n } });
		}

		/// <summary>Runs a JavaScript function with its arguments in an interpreter and returns its value.</summary>
		private static BsonDocument Eval(string code, BsonArray args) {
			try {
				// The function runs in a Jint interpreter with a 10-second timeout and no db
				// object. A server's eval runs it in the server's own JavaScript engine, where it
				// can reach the database.
				var engine = new Engine(options => options.TimeoutInterval(TimeSpan.FromSeconds(10)));
				var function = engine.Evaluate("(" + code + ")");
				var result = engine.Invoke(function, args.Select(a => (object)BsonTypeMapper.MapToDotNetValue(a)).ToArray());
				return Ok(new BsonDocument { { "retval", ToBson(result.ToObject()) } });
			}
			catch (Exception ex) {
				return Error("exception: " + ex.Message, 139);
			}
		}

		private static BsonValue ToBson(object value) {
			if (value == null) {
				return BsonNull.Value;
			}
			if (value is IDictionary<string, object> map) {
				var document = new BsonDocument();
				foreach (var pair in map) {
					document[pair.Key] = ToBson(pair.Value);
				}
				return document;
			}
			if (value is object[] items) {
				return new BsonArray(items.Select(ToBson));
			}
			if (value is JsValue js) {
				return ToBson(js.ToObject());
			}
			return BsonTypeMapper.MapToBsonValue(value);
		}
	}
}
