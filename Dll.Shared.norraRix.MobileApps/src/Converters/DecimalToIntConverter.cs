using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Dll.Shared.norraRix.MobileApps.Converters
{
    /// <summary>
    /// Lee como entero los numeros que la api manda con decimales (12.0) o como texto ("12").
    /// </summary>
    public class DecimalToIntConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Applies to int and int? properties only.
            return objectType == typeof(int) || objectType == typeof(int?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null || (reader.TokenType == JsonToken.String && string.IsNullOrEmpty((string)reader.Value)))
            {
                // Null and empty strings become null for int? and 0 for int.
                return objectType == typeof(int?) ? (object)null : 0;
            }
            // Going through decimal lets "12", 12.0 and "12.0" all parse. A fraction is rounded to
            // even (12.5 gives 12, 13.5 gives 14), and non-numeric text throws.
            return Convert.ToInt32(Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }
    }
}
