using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solid.Common.Json {
    /// <summary>
    /// Helper to decode SingleOrArray types
    /// </summary>
    public class SingleOrArrayConverter<T> : JsonConverter {
        /// <summary>
        /// Overload referencing <see cref="List{T}"/>
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.CanConvert(Type)"/>
        public override bool CanConvert(Type ObjectType) {
            return ObjectType == typeof(List<T>);
        }

        /// <summary>
        /// Parses a <see cref="JToken"/>
        /// </summary>
        /// <param name="Token">The <see cref="JToken"/> to parse</param>
        /// <returns>The parsed object</returns>
        private T ParseToken(JToken Token) {
            if ((Token.Type == JTokenType.String) && (typeof(T) != typeof(string))) {
                return (T)Convert.ChangeType(Token.ToString(), typeof(T));
            } else {
                return Token.ToObject<T>();
            }
        }

        /// <summary>
        /// Returns an array of single values
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
        public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer) {
            var Token = JToken.Load(Reader);
            if (Token.Type == JTokenType.Array) {
                var Objects = new List<T>();
                foreach (var SubToken in Token as JArray) {
                    Objects.Add(ParseToken(SubToken));
                }
                return Objects;
            }
            return new List<T>() { ParseToken(Token) };
        }

        /// <summary>
        /// Overload
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.CanWrite"/>
        public override bool CanWrite {
            get { return true; }
        }

        /// <summary>
        /// Serializes the <see cref="List{T}"/>
        /// </summary>
        /// <seealso cref="Newtonsoft.Json.JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
        public override void WriteJson(JsonWriter Writer, object Value, JsonSerializer Serializer) {
            Serializer.Serialize(Writer, Value);
        }
    }
}
