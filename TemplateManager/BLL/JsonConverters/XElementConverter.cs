using System;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace TemplateManager.BLL.JsonConverters
{
    /// <summary>Writes an XElement (a field schema, a web part) as its XML text in JSON, and reads it back.</summary>
    public class XElementConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(XElement);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JSON null gives null. Malformed XML text throws XmlException.
            return reader.Value == null ? null : XElement.Parse((string)reader.Value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null value is written as JSON null.
            writer.WriteValue(value?.ToString());
        }
    }
}
