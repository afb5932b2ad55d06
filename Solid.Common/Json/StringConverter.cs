using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solid.Common.Json;

/// <summary>
/// Returns a <see cref="String"/> version of the given <see cref="JToken"/>
/// </summary>
public class StringConverter : JsonConverter {
    /// <summary>
    /// Converts <see cref="String"/> values
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter.CanConvert(Type)"/>
    public override bool CanConvert(Type ObjectType) {
        return ObjectType == typeof(string);
    }

    /// <summary>
    /// Assigns reader to load as a <see cref="JToken"/> then converts this to a string
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter.ReadJson(JsonReader, Type, object, JsonSerializer)"/>
    public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer) {
        // Load consumes the whole value, objects and arrays included, leaving the reader
        // positioned past it.
        var Token = JToken.Load(Reader);
        if (Token.Type== JTokenType.String) {
            return (string)Token;
        } else if (Token.Type == JTokenType.Null) {
            // JSON null becomes an empty string, so a null value never reaches the property as
            // null.
            return string.Empty;
        }

        // Other tokens keep their compact JSON text: 42 gives "42" and {"a": 1} gives {"a":1}.
        return Token.ToString(Formatting.None);
    }

    /// <summary>
    /// Writing isn't supported
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter.CanWrite"/>
    public override bool CanWrite {
        get { return false; }
    }

    /// <summary>
    /// Writing isn't supported
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)"/>
    public override void WriteJson(JsonWriter Writer, object Value, JsonSerializer Serializer) {
        throw new NotSupportedException();
    }
}
