using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrineNo.Serialisation
{
    /// <summary>
    /// Reads and writes a DateTime as milliseconds since the Unix epoch (UTC).
    /// </summary>
    public class EpochDateTimeConverter : DateTimeConverterBase
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
            {
                return null;
            }

            return DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(reader.Value)).UtcDateTime;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(new DateTimeOffset(((DateTime)value).ToUniversalTime()).ToUnixTimeMilliseconds());
        }
    }
}
