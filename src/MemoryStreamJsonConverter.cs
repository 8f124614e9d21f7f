/*
 * Lets Newtonsoft.Json read and write MemoryStream values as byte arrays, which the serializer
 * writes as base64 strings.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.IO;


namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class MemoryStreamJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(MemoryStream).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var bytes = serializer.Deserialize<byte[]>(reader);
            // A JSON null becomes an empty stream rather than null, so callers always get a usable
            // MemoryStream.
            if (bytes is null)
            {
                return new MemoryStream();
            }
            else
            {
                return new MemoryStream(bytes);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // ToArray copies the whole buffer regardless of the stream's current Position.
            byte[] bytes = ((MemoryStream)value).ToArray();
            serializer.Serialize(writer, bytes);
        }
    }
}
