// Calls every job of MongoDbQuerier with the settings HOST PORT DATABASE COLLECTION IDFIELD and prints each result.
using System;
using System.Collections;
using System.Linq;
using MongDBViewer.Classes;
using MongoDBViewer.Classes;
using Norm.BSON;

// The five settings are read by position, so with fewer than five arguments this line throws
// IndexOutOfRangeException before any query runs.
string host = args[0], port = args[1], database = args[2], catalog = args[3], idField = args[4];
// The ids are fetched before the other calls because the id lookup below needs one of them.
// FirstOrDefault passes the first id, or null when the catalog gives no ids.
var ids = MongoDbQuerier.GetAListOfIdsForAGivenCatalog(host, port, database, null, null, catalog, idField);
Print("GetDatabases", MongoDbQuerier.GetDatabases(host, port, database, null, null));
Print("GetCatalogs", MongoDbQuerier.GetCatalogs(host, port, database, null, null));
Print("GetStatusForADatabase", MongoDbQuerier.GetStatusForADatabase(host, port, database, null, null, null));
Print("GetAListOfPropertiesUsedInACatalog", MongoDbQuerier.GetAListOfPropertiesUsedInACatalog(host, port, database, null, null, catalog));
Print("GetAListOfIdsForAGivenCatalog", ids);
Print("GetThePropertiesForAGivenId", MongoDbQuerier.GetThePropertiesForAGivenId(host, port, database, null, null, catalog, idField, ids.FirstOrDefault()));
Print("GetRecordsForACatalog", MongoDbQuerier.GetRecordsForACatalog(host, port, database, null, null, catalog));
Print("GetStatusForAServer", MongoDbQuerier.GetStatusForAServer(host, port, database, null, null, null));

// Print takes a non-generic IEnumerable so that one helper can print the lists of every call,
// whatever their element type.
void Print(string title, IEnumerable rows)
{
    Console.WriteLine(title);
    foreach (var row in rows)
    {
        // The arms are tried in order, and the switch's type is object, so "  " + row is string
        // concatenation. Any other row, such as an id like 7, prints through ToString as "  7". A
        // null row matches the discard and prints just the two spaces. An Expando record prints as
        // its fields joined, e.g. "code = 7, name = Ann".
        Console.WriteLine("  " + row switch
        {
            DatabaseDetail detail => detail.Name + ": " + detail.Value,
            CatalogDetail detail => detail.Name + " (" + detail.Kind + ")",
            PropertyDetail detail => detail.Name + ": " + detail.PropertyType,
            Expando record => string.Join(", ", record.AllProperties().Select(p => p.PropertyName + " = " + p.Value)),
            _ => row
        });
    }
}
