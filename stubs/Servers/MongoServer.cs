// Stand-in for a MongoDB server (none can be had here): keeps documents in memory per database and
// collection and speaks the part of the wire protocol that MongoDB.Driver uses for hello, insert and find.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Stubs.Servers;

public class MongoServer(int port)
{
    readonly TcpListener listener = new(IPAddress.Loopback, port);
    readonly ConcurrentDictionary<string, List<BsonDocument>> collections = new();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public MongoServer Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                _ = Serve(await listener.AcceptTcpClientAsync());
            }
        });
        return this;
    }

    async Task Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var header = new byte[16];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var body = new byte[BitConverter.ToInt32(header, 0) - 16];
            await stream.ReadExactlyAsync(body);
            var reader = new BinaryReader(new MemoryStream(body));
            var requestId = BitConverter.ToInt32(header, 4);
            if (BitConverter.ToInt32(header, 12) == 2004)
            {
                // OP_QUERY, only for the first hello: flags, collection name, skip, return, query.
                reader.ReadInt32();
                ReadCString(reader);
                reader.ReadInt64();
                await Send(stream, requestId, 1, [.. new byte[16], 1, 0, 0, 0], Run(ReadDocument(reader)));
                continue;
            }
            // OP_MSG: flags, then a command (kind 0) and document sequences (kind 1).
            var end = body.Length - ((reader.ReadInt32() & 1) != 0 ? 4 : 0);
            BsonDocument command = null;
            while (reader.BaseStream.Position < end)
            {
                if (reader.ReadByte() == 0)
                {
                    command = ReadDocument(reader);
                    continue;
                }
                var sectionEnd = reader.BaseStream.Position + reader.ReadInt32();
                var name = ReadCString(reader);
                var documents = new BsonArray();
                while (reader.BaseStream.Position < sectionEnd)
                {
                    documents.Add(ReadDocument(reader));
                }
                command[name] = documents;
            }
            await Send(stream, requestId, 2013, new byte[5], Run(command));
        }
    }

    BsonDocument Run(BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        var collection = collections.GetOrAdd($"{command.GetValue("$db", "admin")}.{command[0]}", _ => []);
        switch (name.ToLowerInvariant())
        {
            case "hello":
            case "ismaster":
                return new BsonDocument
                {
                    { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true }, { "minWireVersion", 0 }, { "maxWireVersion", 21 },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow }, { "ok", 1 }
                };
            case "insert":
                var documents = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                lock (collection)
                {
                    collection.AddRange(documents);
                }
                return new BsonDocument { { "n", documents.Count }, { "ok", 1 } };
            case "find":
                var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                var limit = command.GetValue("limit", 0).ToInt32();
                List<BsonDocument> found;
                lock (collection)
                {
                    // Any sort or projection in the command is ignored and matches come back in
                    // insertion order, whereas MongoDB applies both.
                    found = [.. collection.Where(d => Matches(d, filter)).Skip(command.GetValue("skip", 0).ToInt32()).Take(limit > 0 ? limit : int.MaxValue)];
                }
                // The cursor id is always 0, so every match comes in the first batch and no
                // getMore follows; MongoDB caps the first batch and keeps a cursor open for the
                // rest.
                return new BsonDocument
                {
                    { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", $"{command["$db"]}.{command[0]}" } } },
                    { "ok", 1 }
                };
            // Every other command, such as update, delete or createIndexes, gets ok: 1 and changes
            // nothing, where MongoDB would carry it out.
            default:
                return new BsonDocument("ok", 1);
        }
    }

    static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(e => e.Name == "$and"
        ? e.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument))
        : Test(document.GetValue(e.Name, BsonNull.Value), e.Value));

    /// <summary>
    /// Only plain equality, regular expressions, $eq, $in and $and are understood and any other
    /// operator throws here, unlike MongoDB, which also matches a value against each element of an
    /// array field.
    /// </summary>
    static bool Test(BsonValue value, BsonValue condition) => condition switch
    {
        BsonRegularExpression regex => value.IsString && regex.ToRegex().IsMatch(value.AsString),
        BsonDocument operators when operators.Names.FirstOrDefault()?.StartsWith('$') == true => operators.All(o => o.Name switch
        {
            "$eq" => value.Equals(o.Value),
            "$in" => o.Value.AsBsonArray.Any(v => Test(value, v)),
            _ => throw new NotSupportedException(o.Name)
        }),
        _ => value.Equals(condition)
    };

    static BsonDocument ReadDocument(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        reader.BaseStream.Position -= 4;
        return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(length));
    }

    static string ReadCString(BinaryReader reader)
    {
        var bytes = new List<byte>();
        for (byte b; (b = reader.ReadByte()) != 0;)
        {
            bytes.Add(b);
        }
        return System.Text.Encoding.UTF8.GetString([.. bytes]);
    }

    static async Task Send(Stream stream, int responseTo, int opCode, byte[] prefix, BsonDocument reply)
    {
        var document = reply.ToBson();
        var message = new MemoryStream();
        var writer = new BinaryWriter(message);
        writer.Write(16 + prefix.Length + document.Length);
        writer.Write(0);
        writer.Write(responseTo);
        writer.Write(opCode);
        writer.Write(prefix);
        writer.Write(document);
        await stream.WriteAsync(message.ToArray());
    }
}
