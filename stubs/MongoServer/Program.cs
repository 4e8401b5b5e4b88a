// A stand-in for a MongoDB server: it speaks the wire protocol on 127.0.0.1:PORT over the records of a
// JSON file (database -> collection -> records), read once at the start and kept in memory. It answers
// the handshake, listDatabases, listCollections, find with top-level equalities, and serverStatus.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

var data = BsonDocument.Parse(File.ReadAllText(args[1]));
var started = DateTime.UtcNow;
int connections = 0, open = 0, queries = 0, commands = 0;
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client, Interlocked.Increment(ref connections))).Start();
}

void Serve(TcpClient client, int connectionId)
{
    Interlocked.Increment(ref open);
    try
    {
        using (client)
        {
            var reader = new BinaryReader(client.GetStream());
            var writer = new BinaryWriter(client.GetStream());
            while (true)
            {
                var length = reader.ReadInt32();
                var requestId = reader.ReadInt32();
                reader.ReadInt32();
                var legacy = reader.ReadInt32() == 2004;
                var body = reader.ReadBytes(length - 16);
                // OP_QUERY: flags, "database.$cmd", skip, limit, command; OP_MSG: flags, section kind 0, command.
                var start = legacy ? Array.IndexOf(body, (byte)0, 4) + 9 : 5;
                var command = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, start, body.Length - start));
                var database = legacy ? System.Text.Encoding.UTF8.GetString(body, 4, start - 13).Split('.')[0] : command["$db"].AsString;
                var answer = Answer(command, database, connectionId).ToBson();
                // OP_REPLY: flags, cursor id, starting from, one document; OP_MSG: flags, section kind 0.
                var prefix = new byte[legacy ? 20 : 5];
                if (legacy)
                {
                    prefix[16] = 1;
                }
                writer.Write(16 + prefix.Length + answer.Length);
                writer.Write(requestId);
                writer.Write(requestId);
                writer.Write(legacy ? 1 : 2013);
                writer.Write(prefix);
                writer.Write(answer);
                writer.Flush();
            }
        }
    }
    catch (IOException)
    {
    }
    finally
    {
        Interlocked.Decrement(ref open);
    }
}

BsonDocument Answer(BsonDocument command, string database, int connectionId)
{
    var name = command.GetElement(0).Name;
    if (name == "find")
    {
        Interlocked.Increment(ref queries);
    }
    else
    {
        Interlocked.Increment(ref commands);
    }
    var collections = data.GetValue(database, new BsonDocument()).AsBsonDocument;
    switch (name.ToLowerInvariant())
    {
        case "ismaster":
        case "hello":
            return Ok(new BsonDocument { { "ismaster", true }, { "helloOk", true }, { "maxWireVersion", 17 }, { "connectionId", connectionId } });
        case "listdatabases":
            // Each database entry carries only its name; a real server also sends sizeOnDisk and
            // empty for each entry, and a totalSize.
            return Ok(new BsonDocument("databases", new BsonArray(data.Names.Select(n => new BsonDocument("name", n)))));
        case "listcollections":
            return Cursor(database + ".$cmd.listCollections", collections.Names.Select(n => new BsonDocument { { "name", n }, { "type", "collection" } }));
        case "find":
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var records = collections.GetValue(command["find"].AsString, new BsonArray()).AsBsonArray.Select(r => r.AsBsonDocument);
            // Every matching record comes back in firstBatch with cursor id 0. A real server
            // returns at most 101 documents in the first batch by default and keeps a cursor for
            // the rest.
            return Cursor(database + "." + command["find"], records.Where(r => filter.All(f => r.Contains(f.Name) && r[f.Name].CompareTo(f.Value) == 0)));
        case "serverstatus":
            var process = Process.GetCurrentProcess();
            // This answer sends only uptime, localTime, mem, connections.current and the query and
            // command opcounters. A real server sends many more fields and groups, such as
            // globalLock and asserts.
            return Ok(new BsonDocument
            {
                { "uptime", (long)(DateTime.UtcNow - started).TotalSeconds },
                { "localTime", DateTime.UtcNow },
                { "mem", new BsonDocument { { "bits", IntPtr.Size * 8 }, { "resident", process.WorkingSet64 >> 20 }, { "virtual", process.VirtualMemorySize64 >> 20 } } },
                { "connections", new BsonDocument("current", open) },
                { "opcounters", new BsonDocument { { "query", queries }, { "command", commands } } }
            });
        default:
            return new BsonDocument { { "ok", 0 }, { "errmsg", "no such command: '" + name + "'" }, { "code", 59 }, { "codeName", "CommandNotFound" } };
    }
}

BsonDocument Cursor(string ns, System.Collections.Generic.IEnumerable<BsonDocument> batch)
{
    return Ok(new BsonDocument("cursor", new BsonDocument { { "id", 0L }, { "ns", ns }, { "firstBatch", new BsonArray(batch) } }));
}

BsonDocument Ok(BsonDocument answer)
{
    answer.Add("ok", 1);
    return answer;
}
