using System;
using System.Linq;
using Newtonsoft.Json;

namespace Solid.Common.Json {
    /// <summary>
    /// Helper to convert between bytes and hex strings
    /// </summary>
    public class BytesToHexConverter : JsonConverter {
        /// <summary>
        /// Overload
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.CanConvert(Type)"/>
        public override bool CanConvert(Type ObjectType) {
            return ObjectType == typeof(byte[]);
        }

        /// <summary>
        /// Overload
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
        public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer) {
            if (Reader.TokenType == JsonToken.String) {
                var Hex = Serializer.Deserialize<string>(Reader);
                if (!string.IsNullOrEmpty(Hex)) {
                    // This reads two characters at each even index, so "0aFF" gives {0x0A, 0xFF},
                    // and either case parses. An odd-length string throws on its last character,
                    // and non-hex characters throw FormatException.
                    return Enumerable.Range(0, Hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(Hex.Substring(x, 2), 16)).ToArray();
                }
            }
            return Enumerable.Empty<byte>();
        }

        /// <summary>
        /// Overload
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
        public override void WriteJson(JsonWriter writer, object Value, JsonSerializer Serializer) {
            // BitConverter gives "0A-FF"; removing the dashes and lowercasing yields "0aff", which
            // ReadJson parses back.
            var Hex = BitConverter.ToString(Value as byte[]).Replace("-", string.Empty).ToLower();
            Serializer.Serialize(writer, Hex);
        }
    }
}
