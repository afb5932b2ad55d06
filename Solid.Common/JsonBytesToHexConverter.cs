/*
 * Converts a byte array to a lowercase hex string without separators, and back again; { 0x0A, 0xFF
 * } becomes "0aff".
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Solid.Common
{
  public class JsonBytesToHexConverter : JsonConverter
  {
    public override bool CanConvert(Type ObjectType)
    {
      return ObjectType == typeof(byte[]);
    }

    public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer)
    {
      if (Reader.TokenType == JsonToken.String)
      {
        var Hex = Serializer.Deserialize<string>(Reader);
        if (!string.IsNullOrEmpty(Hex))
          return Enumerable.Range(0, Hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(Hex.Substring(x, 2), 16)).ToArray();
      }

      // A non-string token or an empty string gives an empty byte sequence, not null.
      return Enumerable.Empty<byte>();
    }

    public override void WriteJson(JsonWriter writer, object Value, JsonSerializer Serializer)
    {
      var Hex = BitConverter.ToString(Value as byte[]).Replace("-", string.Empty).ToLower();
      Serializer.Serialize(writer, Hex);
    }
  }
}
