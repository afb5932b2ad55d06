/*
 * Converts a BitArray to and from a base64 JSON string. On read, each decoded byte is passed
 * through ReverseBits before the BitArray is built. On write, the bytes from ToReverseBytes are
 * base64 encoded.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;

namespace Solid.Common.Json {
    /// <summary>
    /// Helper to convert between .NET BitArray and base64 encoded strings
    /// </summary>
    public class BitArrayConverter : JsonConverter {
        /// <summary>
        /// Overload 
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.CanConvert(Type)"/>
        public override bool CanConvert(Type ObjectType) {
            // Matches only the exact BitArray type, not types derived from it.
            return ObjectType == typeof(BitArray);
        }

        /// <summary>
        /// Overload
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
        public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer) {
            // Any token other than a string, and any empty string, falls through and yields null
            // instead of a BitArray.
            if (Reader.TokenType == JsonToken.String) {
                var Base64String = Serializer.Deserialize<string>(Reader);
                if (!string.IsNullOrEmpty(Base64String)) {
                    var InputBytes = Convert.FromBase64String(Base64String);
                    for (int i = 0, j = InputBytes.Length; i < j; i++) {
                        // Rewrites the decoded buffer in place; the buffer is a fresh array from
                        // FromBase64String, so nothing else sees the change.
                        InputBytes[i] = InputBytes[i].ReverseBits();
                    }

                    // The result always holds InputBytes.Length * 8 bits, so three decoded bytes
                    // give a 24-bit array whatever length was serialized.
                    return new BitArray(InputBytes);
                }
            }
            return null;
        }

        /// <summary>
        /// Overload
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
        public override void WriteJson(JsonWriter Writer, object Value, JsonSerializer Serializer) {
            var InputBytes = (Value as BitArray).ToReverseBytes();
            // Goes through the serializer so the base64 text is written as an ordinary JSON string
            // value.
            Serializer.Serialize(Writer, Convert.ToBase64String(InputBytes));
        }
    }
}
