// Replaces the NoRM driver: a connection from a "mongodb://[user:password@]host:port/database" string,
// handed on to the official MongoDB driver.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using Norm.BSON;
using Norm.Responses;

namespace Norm
{
    public class Mongo : IDisposable
    {
        protected readonly MongoClient Client;

        public Mongo(string connectionString)
        {
            var url = MongoUrl.Create(connectionString);
            Client = new MongoClient(url);
            Database = new MongoDatabase(Client.GetDatabase(url.DatabaseName ?? "admin"));
        }

        public MongoDatabase Database { get; private set; }

        public static Mongo Create(string connectionString)
        {
            return new Mongo(connectionString);
        }

        public void Dispose()
        {
            var cluster = Client.Cluster;
            Client.Dispose();
            ClusterRegistry.Instance.UnregisterAndDisposeCluster(cluster);
        }
    }

    public class MongoAdmin : Mongo
    {
        public MongoAdmin(string connectionString) : base(connectionString)
        {
        }

        public IEnumerable<DatabaseInfo> GetAllDatabases()
        {
            return Client.ListDatabaseNames().ToList().Select(name => new DatabaseInfo { Name = name });
        }

        public ServerStatusResponse ServerStatus()
        {
            return new ServerStatusResponse { Document = Client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("serverStatus", 1)) };
        }
    }

    public class MongoDatabase
    {
        private readonly IMongoDatabase database;

        public MongoDatabase(IMongoDatabase database)
        {
            this.database = database;
        }

        public string DatabaseName => database.DatabaseNamespace.DatabaseName;

        public IEnumerable<CollectionInfo> GetAllCollections()
        {
            return database.ListCollectionNames().ToList().Select(name => new CollectionInfo { Name = DatabaseName + "." + name });
        }

        public MongoCollection<T> GetCollection<T>(string name)
        {
            return new MongoCollection<T>(database.GetCollection<T>(name));
        }
    }

    public class MongoCollection<T>
    {
        private readonly IMongoCollection<T> collection;

        public MongoCollection(IMongoCollection<T> collection)
        {
            this.collection = collection;
        }

        public IEnumerable<T> Find()
        {
            return collection.Find(FilterDefinition<T>.Empty).ToList();
        }

        public IEnumerable<T> Find(Expando template)
        {
            return collection.Find(template.Document).ToList();
        }
    }

    public class DatabaseInfo
    {
        public string Name { get; set; }
    }

    public class CollectionInfo
    {
        public string Name { get; set; }
    }
}
