/*
 * Lets Json.NET read and write Uri values as plain JSON strings, accepting relative as well as
 * absolute forms and mapping JSON null to a null reference in both directions.
 */
using Newtonsoft.Json;

namespace Solid.Common
{
    public class JsonUriConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Exact type match, so classes derived from Uri are not claimed by this converter.
            return (objectType.Equals(typeof(Uri)));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String)
            {
                // RelativeOrAbsolute lets a string such as "a/b" through as a relative URI instead
                // of failing on a missing scheme.
                return new Uri((String)reader.Value, UriKind.RelativeOrAbsolute);
            }
            else if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            throw new InvalidOperationException("Unhandled case for UriConverter. Check to see if this converter has been applied to the wrong serialization type.");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            if (value is Uri)
            {
                // OriginalString writes back the text as it was given, so a string read by
                // ReadJson round-trips unchanged.
                writer.WriteValue(((Uri)value).OriginalString);
                return;
            }
            else
            {
                throw new InvalidOperationException("Unhandled case for UriConverter. Check to see if this converter has been applied to the wrong serialization type.");
            }
        }
    }
}
