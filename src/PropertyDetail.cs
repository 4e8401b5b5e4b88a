using System;

namespace MongDBViewer.Classes
{
    /// <summary>
    /// A field of a record and the type of its value.
    /// </summary>
    public class PropertyDetail
    {
        public string Name { get; set; }

        public Type PropertyType { get; set; }
    }
}
