// Replaces the NoRM driver's ServerStatusResponse: the fields of the serverStatus command's answer.
// A field that the server does not send is null; a group that it does not send has only null fields.
using MongoDB.Bson;

namespace Norm.Responses
{
    public class StatusGroup
    {
        internal BsonDocument Document = new BsonDocument();

        protected object Get(string name)
        {
            BsonValue value;
            return Document.TryGetValue(name, out value) ? BsonTypeMapper.MapToDotNetValue(value) : null;
        }

        protected T Group<T>(string name) where T : StatusGroup, new()
        {
            return new T { Document = Document.GetValue(name, new BsonDocument()).AsBsonDocument };
        }
    }

    public class ServerStatusResponse : StatusGroup
    {
        public object Uptime => Get("uptime");
        public object localTime => Get("localTime");
        public object Note => Get("note");
        public NoteStatus IndexCounters => Group<NoteStatus>("indexCounters");
        public NoteStatus Extrainfo => Group<NoteStatus>("extra_info");
        public GlobalLockStatus GlobalLock => Group<GlobalLockStatus>("globalLock");
        public MemoryStatus Mem => Group<MemoryStatus>("mem");
        public ConnectionsStatus Connections => Group<ConnectionsStatus>("connections");
        public BackgroundFlushingStatus BackgroundFlushing => Group<BackgroundFlushingStatus>("backgroundFlushing");
        public OpCountersStatus OpCounters => Group<OpCountersStatus>("opcounters");
        public AssertsStatus Asserts => Group<AssertsStatus>("asserts");
    }

    public class NoteStatus : StatusGroup
    {
        public object Note => Get("note");
    }

    public class GlobalLockStatus : StatusGroup
    {
        public object TotalTime => Get("totalTime");
        public object LockTime => Get("lockTime");
        public object Ratio => Get("ratio");
    }

    public class MemoryStatus : StatusGroup
    {
        public object Resident => Get("resident");
        public object Virtual => Get("virtual");
        public object Mapped => Get("mapped");
        public object Supported => Get("supported");
        public object Bits => Get("bits");
    }

    public class ConnectionsStatus : StatusGroup
    {
        public object Current => Get("current");
        public object Available => Get("available");
    }

    public class BackgroundFlushingStatus : StatusGroup
    {
        public object Flushes => Get("flushes");
        public object TotalMilliseconds => Get("total_ms");
        public object AverageMilliseconds => Get("average_ms");
        public object LastMilliseconds => Get("last_ms");
        public object LastFinished => Get("last_finished");
    }

    public class OpCountersStatus : StatusGroup
    {
        public object Insertions => Get("insert");
        public object Queries => Get("query");
        public object Updates => Get("update");
        public object Deletions => Get("delete");
        public object Pages => Get("getmore");
        public object Commands => Get("command");
    }

    public class AssertsStatus : StatusGroup
    {
        public object Regular => Get("regular");
        public object Warning => Get("warning");
        public object Msg => Get("msg");
        public object User => Get("user");
        public object Rollovers => Get("rollovers");
    }
}
