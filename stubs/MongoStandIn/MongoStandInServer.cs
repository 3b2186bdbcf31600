// Stand-in for a MongoDB server: speaks the subset of the MongoDB wire protocol that
// MongoDB.Driver sends for NoSqlService (the handshake, find, insert, delete) over in-memory
// collections, as a standalone server without logical sessions.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    public sealed class MongoStandInServer : IAsyncDisposable
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private readonly TcpListener listener;
        private readonly CancellationTokenSource stopping = new();
        /// <summary>
        /// Documents live only in this dictionary, keyed by database.collection, and are lost when
        /// the process stops; a real server keeps them.
        /// </summary>
        private readonly Dictionary<string, List<BsonDocument>> collections = new();
        private int nextRequestId;

        public MongoStandInServer(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            _ = AcceptAsync();
        }

        public ValueTask DisposeAsync()
        {
            stopping.Cancel();
            listener.Stop();
            return ValueTask.CompletedTask;
        }

        private async Task AcceptAsync()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stopping.Token);
                }
                catch (Exception)
                {
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    var length = new byte[4];
                    while (true)
                    {
                        await stream.ReadExactlyAsync(length, stopping.Token);
                        var message = new byte[BitConverter.ToInt32(length) - 4];
                        await stream.ReadExactlyAsync(message, stopping.Token);
                        await stream.WriteAsync(Handle(message), stopping.Token);
                    }
                }
                catch (Exception e) when (e is IOException or EndOfStreamException or OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Answers one message (without its length field): OP_QUERY with OP_REPLY, OP_MSG with OP_MSG.
        /// </summary>
        private byte[] Handle(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            var requestId = reader.ReadInt32();
            reader.ReadInt32();
            var opCode = reader.ReadInt32();
            BsonDocument command;
            if (opCode == OpQuery)
            {
                reader.ReadInt32();
                ReadCString(reader);
                reader.ReadInt64();
                command = ReadDocument(reader);
                if (command.TryGetValue("$query", out var query)) command = query.AsBsonDocument;
            }
            else if (opCode == OpMsg)
            {
                var flags = reader.ReadUInt32();
                var end = message.Length - ((flags & 1) != 0 ? 4 : 0);
                command = new BsonDocument();
                while (reader.BaseStream.Position < end)
                {
                    if (reader.ReadByte() == 0)
                    {
                        command.Merge(ReadDocument(reader), overwriteExistingElements: true);
                        continue;
                    }
                    var sectionEnd = reader.BaseStream.Position + reader.ReadInt32();
                    var documents = new BsonArray();
                    var identifier = ReadCString(reader);
                    while (reader.BaseStream.Position < sectionEnd) documents.Add(ReadDocument(reader));
                    command[identifier] = documents;
                }
            }
            else
            {
                throw new IOException($"Unsupported opcode {opCode}");
            }
            return Reply(requestId, opCode, Execute(command));
        }

        private BsonDocument Execute(BsonDocument command)
        {
            var name = command.GetElement(0).Name;
            var ns = $"{command.GetValue("$db", "admin")}.{command.GetElement(0).Value}";
            switch (name.ToLowerInvariant())
            {
                case "ismaster":
                case "hello":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
                    };
                case "ping":
                    return new BsonDocument("ok", 1.0);
                case "buildinfo":
                    // The version is fixed here; a real server reports the version it runs.
                    return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "ok", 1.0 } };
                case "find":
                    // Only filter and limit are read; sort, skip and projection are ignored. Every
                    // match comes back in firstBatch with cursor id 0, whereas a real server
                    // applies these options and may split large results over getMore.
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    var limit = command.GetValue("limit", 0).ToInt32();
                    BsonDocument[] found;
                    lock (collections)
                    {
                        // Matches compares each filter field by plain equality, so operators such
                        // as $gt or dotted paths match only an identical stored value; MongoDB
                        // evaluates them.
                        found = Collection(ns).Where(d => Matches(d, filter)).Take(limit > 0 ? limit : int.MaxValue).Select(d => d.DeepClone().AsBsonDocument).ToArray();
                    }
                    return new BsonDocument
                    {
                        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", ns } } },
                        { "ok", 1.0 }
                    };
                case "insert":
                    var inserted = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                    foreach (var document in inserted.Where(d => !d.Contains("_id"))) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    // No _id uniqueness check is made; a real server rejects a second document
                    // with the same _id as a duplicate key error.
                    lock (collections) Collection(ns).AddRange(inserted);
                    return new BsonDocument { { "n", inserted.Count }, { "ok", 1.0 } };
                case "delete":
                    var deleted = 0;
                    lock (collections)
                    {
                        foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
                        {
                            var documents = Collection(ns);
                            var matching = documents.Where(d => Matches(d, delete["q"].AsBsonDocument)).Take(delete.GetValue("limit", 0).ToInt32() == 1 ? 1 : int.MaxValue).ToList();
                            matching.ForEach(d => documents.Remove(d));
                            deleted += matching.Count;
                        }
                    }
                    return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
                default:
                    return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } };
            }
        }

        private List<BsonDocument> Collection(string ns)
        {
            if (!collections.TryGetValue(ns, out var documents)) collections[ns] = documents = new List<BsonDocument>();
            return documents;
        }

        /// <summary>
        /// Equality on top-level fields.
        /// </summary>
        private static bool Matches(BsonDocument document, BsonDocument filter) =>
            filter.All(e => document.TryGetValue(e.Name, out var value) && value.Equals(e.Value));

        private byte[] Reply(int responseTo, int opCode, BsonDocument document)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0);
            writer.Write(Interlocked.Increment(ref nextRequestId));
            writer.Write(responseTo);
            if (opCode == OpQuery)
            {
                writer.Write(OpReply);
                writer.Write(0);
                writer.Write(0L);
                writer.Write(0);
                writer.Write(1);
            }
            else
            {
                writer.Write(OpMsg);
                writer.Write(0u);
                writer.Write((byte)0);
            }
            writer.Write(document.ToBson());
            stream.Position = 0;
            writer.Write((int)stream.Length);
            return stream.ToArray();
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(length));
        }

        private static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (var b = reader.ReadByte(); b != 0; b = reader.ReadByte()) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
