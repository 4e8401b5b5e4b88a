namespace MongDBViewer.Classes
{
    /// <summary>
    /// A collection of a database and its kind, "System" or "User".
    /// </summary>
    public class CatalogDetail
    {
        public CatalogDetail(string name, string kind)
        {
            Name = name;
            Kind = kind;
        }

        public string Name { get; private set; }

        public string Kind { get; private set; }
    }
}
