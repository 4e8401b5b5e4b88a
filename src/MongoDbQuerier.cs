using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Norm;
using Norm.BSON;
using Norm.Responses;
using MongDBViewer.Classes;

namespace MongoDBViewer.Classes
{
    public static class MongoDbQuerier
    {
        /// <summary>
        /// Lists the collection names of the connected database as short names without the database
        /// prefix.
        /// </summary>
        public static IList<string> GetCatalogs(string host, string port, string database, string userName, string password)
        {
            var connectionString = BuildConnectionString(host, port, database, userName, password);
            var catalogs = new List<string>();
            using (var db = new MongoAdmin(connectionString))
            {
                var collections = db.Database.GetAllCollections();
                // Names containing "$" are dropped. For the rest, the database name and its dot
                // are cut off: for database "shop", "shop.orders" becomes "orders" (Substring(4 +
                // 1)).
                catalogs.AddRange(collections
                                      .Where(collection => !collection.Name.Contains("$"))
                                      .Select(collection => collection.Name.Substring(db.Database.DatabaseName.Length + 1)));
            }
            return catalogs;
        }

        /// <summary>
        /// Infers a collection's fields from its first returned record only, so fields that appear
        /// only in later records are not listed.
        /// </summary>
        public static IList<PropertyDetail> GetAListOfPropertiesUsedInACatalog(string host, string port, string database, string userName, string password, string catalog)
        {
            var connectionString = BuildConnectionString(host, port, database, userName, password);
            var properties = new List<PropertyDetail>();
            using (var db = Mongo.Create(connectionString))
            {
                var response = db.Database.GetCollection<Expando>(catalog);
                var records = response.Find();
                // For an empty collection this check is false, so the method returns an empty list
                // rather than calling First on nothing.
                if (records.Count() > 0)
                {
                    var record = records.First();
                    // The type is taken from the stored value after Utility.NVL with a fresh
                    // object as fallback argument, so it reflects the first record's value and not
                    // a declared schema.
                    properties.AddRange(record.AllProperties().Select(property => new PropertyDetail {Name = property.PropertyName, PropertyType = Utility.NVL(property.Value, new object()).GetType()}));
                }
            }
            return properties;
        }

        /// <summary>
        /// Returns the names of all databases on the server as reported through MongoAdmin.
        /// </summary>
        public static IList<string> GetDatabases(string host, string port, string database, string userName, string password)
        {
            var connectionString = BuildConnectionString(host, port, database, userName, password);
            var databases = new List<string>();
            using (var dbAdmin = new MongoAdmin(connectionString))
            {
                databases.AddRange(dbAdmin.GetAllDatabases().Select(db => db.Name));
            }
            return databases;
        }

        /// <summary>
        /// Collects the value of idPropertyName from every record in the collection, in the order
        /// Find returns them.
        /// </summary>
        public static IList<object> GetAListOfIdsForAGivenCatalog(string host, string port, string database, string userName, string password, string catalog, string idPropertyName)
        {
            var connectionString = BuildConnectionString(host, port, database, userName, password);
            var ids = new List<object>();
            using (var db = Mongo.Create(connectionString))
            {
                var response = db.Database.GetCollection<Expando>(catalog);
                var records = response.Find();
                // The SelectMany result selector pairs each record with each of its properties
                // named idPropertyName and keeps only the value. A record without that property
                // adds nothing, so the list can be shorter than the record count.
                ids.AddRange(records.SelectMany(record => record.AllProperties().Where(property => property.PropertyName == idPropertyName), (record, property) => property.Value));
            }
            return ids;
        }

        /// <summary>
        /// Finds records whose field named property equals id and returns one aligned "name =
        /// value" line per field of every match.
        /// </summary>
        public static IList<string> GetThePropertiesForAGivenId(string host, string port, string database, string userName, string password, string catalog, string property, object id)
        {
            var connectionString = BuildConnectionString(host, port, database, userName, password);
            var details = new List<string>();
            using (var db = Mongo.Create(connectionString))
            {
                var response = db.Database.GetCollection<Expando>(catalog);
                // The criteria document has a single key, so Find matches on that one field only.
                var criteria = new Expando();
                criteria[property] = id;
                var records = response.Find(criteria);

                // A first pass over all fields of all matches finds the longest field name so the
                // names can be padded to one width.
                var maxLength = 0;
                foreach (var recordProperty in records.SelectMany(record => record.AllProperties()))
                {
                    if (recordProperty.PropertyName.Length > maxLength)
                    {
                        maxLength = recordProperty.PropertyName.Length;
                    }
                }
                // With names "_id" (3) and "title" (5), maxLength is 5 and the format is "{0,-6}
                // \t = \t{1}", left-aligning every name in 6 characters. With no matches the width
                // is 1 and no lines are produced.
                var formatString = "{0,-" + (maxLength + 1) + "} \t = \t{1}"; 
                // A second pass over the same matches formats each field. Lines from all matching
                // records are appended one after another with no separator between records.
                details.AddRange(records.SelectMany(record => record.AllProperties()).Select(recordProperty => String.Format(formatString, recordProperty.PropertyName, recordProperty.Value)));
            }
            return details;
        }

        /// <summary>
        /// Returns every record of the collection as Expando documents.
        /// </summary>
        public static IList<Expando> GetRecordsForACatalog(string host, string port, string database, string userName, string password, string catalog)
        {
            var connectionString = BuildConnectionString(host, port, database, userName, password);
            IList<Expando> records;
            using (var db = Mongo.Create(connectionString))
            {
                var response = db.Database.GetCollection<Expando>(catalog);
                // ToList runs the query inside the using block, so the returned list is filled
                // while the connection is still open.
                records = response.Find().ToList();
            }
            return records;
        }

        /// <summary>
        /// Gets MongoServerStatus
        /// </summary>
        /// <param name="ipa">* Server Host</param>
        /// <param name="port">* Server Port</param>
        public static ArrayList GetStatusForAServer(string ipa, string port, string database, string userName, string password, string title)
        {
            // The title argument is passed in by callers, but only the connection values are used
            // here.
            var connectionString = BuildConnectionString(ipa, port, database, userName, password);
            var list = new ArrayList();
            ServerStatusResponse serverstatus;
            using (var dbAdmin = new MongoAdmin(connectionString))
            {
                 // Only the status response is kept. The admin connection is disposed before the
                 // rows are built from that response.
                 serverstatus = dbAdmin.ServerStatus();
            }

            // Each row is a DatabaseDetail keyed "Group.Field". Every value goes through
            // Utility.NVL with string.Empty as second argument and is then turned into text with
            // ToString.
            list.Add(new DatabaseDetail("General.Uptime", Utility.NVL(serverstatus.Uptime, string.Empty).ToString()));
            list.Add(new DatabaseDetail("General.localTime", Utility.NVL(serverstatus.localTime, string.Empty).ToString()));
            list.Add(new DatabaseDetail("General.IndexCounters", Utility.NVL(serverstatus.IndexCounters.Note, string.Empty).ToString()));
            list.Add(new DatabaseDetail("General.Additional", Utility.NVL(serverstatus.Extrainfo.Note, string.Empty).ToString()));
            list.Add(new DatabaseDetail("General.Note", Utility.NVL(serverstatus.Note, string.Empty).ToString()));

            // Rows are added group by group (General, GlobalLock, Memory, Connections,
            // BackgroundFlushing, OpCounters, Asserts), so list order is display order.
            list.Add(new DatabaseDetail("GlobalLock.TotalTime", Utility.NVL(serverstatus.GlobalLock.TotalTime, string.Empty).ToString()));
            list.Add(new DatabaseDetail("GlobalLock.LockTime", Utility.NVL(serverstatus.GlobalLock.LockTime, string.Empty).ToString()));
            list.Add(new DatabaseDetail("GlobalLock.Ratio", Utility.NVL(serverstatus.GlobalLock.Ratio, string.Empty).ToString()));

            list.Add(new DatabaseDetail("Memory.Resident", Utility.NVL(serverstatus.Mem.Resident, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Memory.Virtual", Utility.NVL(serverstatus.Mem.Virtual, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Memory.Mapped", Utility.NVL(serverstatus.Mem.Mapped, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Memory.Supported", Utility.NVL(serverstatus.Mem.Supported, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Memory.Bits", Utility.NVL(serverstatus.Mem.Bits, string.Empty).ToString()));

            list.Add(new DatabaseDetail("Connections.Current", Utility.NVL(serverstatus.Connections.Current, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Connections.Available", Utility.NVL(serverstatus.Connections.Available, string.Empty).ToString()));

            list.Add(new DatabaseDetail("BackgroundFlushing.Flushes", Utility.NVL(serverstatus.BackgroundFlushing.Flushes, string.Empty).ToString()));
            list.Add(new DatabaseDetail("BackgroundFlushing.TotalMilliseconds", Utility.NVL(serverstatus.BackgroundFlushing.TotalMilliseconds, string.Empty).ToString()));
            list.Add(new DatabaseDetail("BackgroundFlushing.AverageMilliseconds", Utility.NVL(serverstatus.BackgroundFlushing.AverageMilliseconds, string.Empty).ToString()));
            list.Add(new DatabaseDetail("BackgroundFlushing.LastMilliseconds", Utility.NVL(serverstatus.BackgroundFlushing.LastMilliseconds, string.Empty).ToString()));
            list.Add(new DatabaseDetail("BackgroundFlushing.LastFinished", Utility.NVL(serverstatus.BackgroundFlushing.LastFinished, string.Empty).ToString()));

            list.Add(new DatabaseDetail("OpCounters.Insertions", Utility.NVL(serverstatus.OpCounters.Insertions, string.Empty).ToString()));
            list.Add(new DatabaseDetail("OpCounters.Queries", Utility.NVL(serverstatus.OpCounters.Queries, string.Empty).ToString()));
            list.Add(new DatabaseDetail("OpCounters.Updates", Utility.NVL(serverstatus.OpCounters.Updates, string.Empty).ToString()));
            list.Add(new DatabaseDetail("OpCounters.Deletions", Utility.NVL(serverstatus.OpCounters.Deletions, string.Empty).ToString()));
            list.Add(new DatabaseDetail("OpCounters.Pages", Utility.NVL(serverstatus.OpCounters.Pages, string.Empty).ToString()));
            list.Add(new DatabaseDetail("OpCounters.Commands", Utility.NVL(serverstatus.OpCounters.Commands, string.Empty).ToString()));

            list.Add(new DatabaseDetail("Asserts.Regular", Utility.NVL(serverstatus.Asserts.Regular, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Asserts.Warning", Utility.NVL(serverstatus.Asserts.Warning, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Asserts.Msg", Utility.NVL(serverstatus.Asserts.Msg, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Asserts.User", Utility.NVL(serverstatus.Asserts.User, string.Empty).ToString()));
            list.Add(new DatabaseDetail("Asserts.Rollovers", Utility.NVL(serverstatus.Asserts.Rollovers, string.Empty).ToString()));
            return list;
        }

        /// <summary>
        /// Returns catalog rows for the database, first the "System" catalogs, then an empty string
        /// separator, then the "User" catalogs.
        /// </summary>
        public static ArrayList GetStatusForADatabase(string ipa, string port, string database, string userName, string password, string title)
        {
            var list = new ArrayList();
            // The catalog list is fetched once and walked twice, which keeps the two groups in the
            // same relative order as GetCatalogs returns them.
            var cols = GetCatalogs(ipa, port, database, userName, password);
            foreach (var col in cols)
            {
                var detail = col.Trim();
                // Classification is a substring test on the trimmed name. For "system.indexes" and
                // "users", the result is [system.indexes/System, "", users/User].
                if (detail.Contains("system."))
                {
                    list.Add(new CatalogDetail(detail, "System"));
                }
            }

            // The empty string is added even when one or both groups are empty, so the list always
            // has at least one entry.
            list.Add(string.Empty);
            foreach (var col in cols)
            {
                var detail = col.Trim();
                if (!detail.Contains("system."))
                {
                    list.Add(new CatalogDetail(detail, "User"));
                }
            }
            return list;
        }

        #region Utility functions

        private static string BuildConnectionString(string host, string port, string database, string userName, string password)
        {
            var up = string.Empty;
            // Credentials are only included when a user name is given. A password without a user
            // name is ignored.
            if (!string.IsNullOrEmpty(userName))
                up = userName + ':' + password + '@';
            // An empty or null host falls back to localhost, but port gets no default, so an empty
            // port yields "host:/".
            var h = string.IsNullOrEmpty(host) ? "localhost" : host;
            // A null database becomes empty, leaving the URI ending in "/".
            database = database ?? string.Empty;
            return string.Format("mongodb://{0}{1}:{2}/{3}", up, h, port, database);
        }

        #endregion
    }
}
