// Replaces the NoRM driver's Expando: a record of any fields, kept as a BSON document.
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;

namespace Norm.BSON
{
    [BsonSerializer(typeof(ExpandoSerializer))]
    public class Expando
    {
        internal BsonDocument Document = new BsonDocument();

        /// <summary>
        /// This indexer can only set a field; NoRM's Expando also reads a field back through it.
        /// </summary>
        public object this[string propertyName]
        {
            set { Document[propertyName] = BsonTypeMapper.MapToBsonValue(value); }
        }

        public IEnumerable<ExpandoProperty> AllProperties()
        {
            return Document.Select(element => new ExpandoProperty(element.Name, BsonTypeMapper.MapToDotNetValue(element.Value)));
        }
    }

    public record ExpandoProperty(string PropertyName, object Value);

    internal class ExpandoSerializer : SerializerBase<Expando>
    {
        public override Expando Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            return new Expando { Document = BsonDocumentSerializer.Instance.Deserialize(context) };
        }
    }
}
