using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MongDBViewer.Classes;
using MongoDB.Bson;
using MongoDBViewer.Classes;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the stand-in MongoDB server of stubs/MongoServer on a free port over the tests' own data.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// The server runs as a separate dotnet process, so the tests talk to it only over TCP, and
        /// Dispose must end it.
        /// </summary>
        private readonly Process process;

        public StandInServer()
        {
            // Port 0 asks the operating system for a free port. The listener is stopped at once so
            // that the child process can bind that same port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            // The arguments are the port, then the data file, in the order the server program
            // reads them as args[0] and args[1].
            process = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "MongoServer.dll"), Port, Path.Combine(AppContext.BaseDirectory, "data.json") });
        }

        public string Port { get; private set; }

        public void Dispose()
        {
            // Kill is needed because the server's accept loop never returns on its own.
            process.Kill();
        }
    }

    public class MongoDbQuerierTests : IClassFixture<StandInServer>
    {
        private const string Host = "127.0.0.1";
        private readonly string port;

        /// <summary>
        /// xUnit passes in the one fixture instance shared by every test of this class.
        /// </summary>
        public MongoDbQuerierTests(StandInServer server)
        {
            port = server.Port;
        }

        [Fact]
        public void GetDatabasesListsTheServersDatabases()
        {
            // Both null and empty strings for the last two arguments are expected to give the same
            // list, in the data's order of databases.
            Assert.Equal(new[] { "shop", "other" }, MongoDbQuerier.GetDatabases(Host, port, "shop", null, null));
            Assert.Equal(new[] { "shop", "other" }, MongoDbQuerier.GetDatabases(Host, port, "shop", "", ""));
        }

        [Fact]
        public void AnEmptyHostMeansLocalhost()
        {
            // The server listens on loopback only, so this passes only if an empty host resolves
            // to the local machine.
            Assert.Equal(new[] { "shop", "other" }, MongoDbQuerier.GetDatabases("", port, null, null, null));
        }

        [Fact]
        public void GetCatalogsListsCollectionNamesWithoutTheDatabasePrefix()
        {
            // The Mongo class's GetAllCollections returns names such as "shop.people", so this
            // expects the database prefix to be stripped back to "people".
            Assert.Equal(new[] { "people", "system.users", "empty" }, MongoDbQuerier.GetCatalogs(Host, port, "shop", null, null));
        }

        [Fact]
        public void GetStatusForADatabaseListsSystemCollectionsThenASeparatorThenUserCollections()
        {
            var rows = MongoDbQuerier.GetStatusForADatabase(Host, port, "shop", null, null, null);
            // Rows that are not CatalogDetail are compared as they are, so the separator is
            // expected to be an empty string. The order is system collections, then "", then user
            // collections in data order.
            Assert.Equal(new[] { "system.users System", "", "people User", "empty User" }, rows.Cast<object>().Select(row => row is CatalogDetail detail ? detail.Name + " " + detail.Kind : row));
        }

        [Fact]
        public void GetAListOfPropertiesUsedInACatalogTypesTheFirstRecordsFieldsAndANullAsObject()
        {
            var properties = MongoDbQuerier.GetAListOfPropertiesUsedInACatalog(Host, port, "shop", null, null, "people");
            // Only the first record's fields are expected, in that record's order.
            Assert.Equal(new[] { "_id", "code", "name", "nickname" }, properties.Select(property => property.Name));
            // The first record's nickname is null, so its type is expected to be object rather
            // than a concrete type.
            Assert.Equal(new[] { typeof(ObjectId), typeof(int), typeof(string), typeof(object) }, properties.Select(property => property.PropertyType));
        }

        [Fact]
        public void AnEmptyOrMissingCatalogHasNoProperties()
        {
            // The "empty" collection has no records, and "missing" is not in the data at all. The
            // server answers both with an empty batch, so both give no properties.
            Assert.Empty(MongoDbQuerier.GetAListOfPropertiesUsedInACatalog(Host, port, "shop", null, null, "empty"));
            Assert.Empty(MongoDbQuerier.GetAListOfPropertiesUsedInACatalog(Host, port, "shop", null, null, "missing"));
        }

        [Fact]
        public void GetAListOfIdsForAGivenCatalogSkipsRecordsLackingTheIdField()
        {
            // Cy has no code and is skipped, while both records with code 8 are kept: 7, 8, 8.
            Assert.Equal(new object[] { 7, 8, 8 }, MongoDbQuerier.GetAListOfIdsForAGivenCatalog(Host, port, "shop", null, null, "people", "code"));
        }

        [Fact]
        public void GetThePropertiesForAGivenIdAlignsTheFieldsOfEveryMatchingRecord()
        {
            // Index 1 is the first 8. The filter on code 8 matches both Bob and the fourth record.
            var id = MongoDbQuerier.GetAListOfIdsForAGivenCatalog(Host, port, "shop", null, null, "people", "code")[1];
            var lines = MongoDbQuerier.GetThePropertiesForAGivenId(Host, port, "shop", null, null, "people", "code", id);
            // Each field is one line: its name padded to ten characters, then a tab, "=", a tab
            // and the value, so "_id" gains seven spaces. The records' lines follow each other
            // with no separator, and each record shows only its own fields.
            Assert.Equal(new[]
            {
                "_id       \t = \t65a000000000000000000002",
                "code      \t = \t8",
                "name      \t = \tBob",
                "_id       \t = \t65a000000000000000000004",
                "code      \t = \t8",
                "nickname  \t = \tBo"
            }, lines);
        }

        [Fact]
        public void GetRecordsForACatalogReturnsEveryRecord()
        {
            var records = MongoDbQuerier.GetRecordsForACatalog(Host, port, "shop", null, null, "people");
            // FirstOrDefault gives null for the fourth record, which has no name field, so ?.Value
            // yields null there.
            Assert.Equal(new[] { "Ann", "Bob", "Cy", null }, records.Select(record => record.AllProperties().FirstOrDefault(p => p.PropertyName == "name")?.Value));
        }

        [Fact]
        public void GetStatusForAServerShowsCountersAndLeavesUnsentFieldsEmpty()
        {
            // ToDictionary throws on a repeated name, so this line also checks that each row name,
            // such as "Connections.Current", appears only once.
            var rows = MongoDbQuerier.GetStatusForAServer(Host, port, null, null, null, null).Cast<DatabaseDetail>().ToDictionary(row => row.Name, row => row.Value);
            // 31 is the count of value properties across ServerStatusResponse and its groups: 3 +
            // 1 + 1 + 3 + 5 + 2 + 5 + 6 + 5.
            Assert.Equal(31, rows.Count);
            Assert.NotEqual("", rows["Connections.Current"]);
            // The server sends no globalLock group, so its fields read as null and are expected to
            // show as "".
            Assert.Equal("", rows["GlobalLock.TotalTime"]);
        }
    }
}
