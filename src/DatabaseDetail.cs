namespace MongDBViewer.Classes
{
    /// <summary>
    /// A row of a server's status: a counter's name and its value.
    /// </summary>
    public class DatabaseDetail
    {
        public DatabaseDetail(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
