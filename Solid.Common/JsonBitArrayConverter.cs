/*
 * Converts a BitArray to and from a base64 string, passing each byte through ReverseBits on
 * reading and the array through ToReverseBytes on writing. BitArray(byte[]) takes the lowest bit
 * of each byte as the earlier element, so this reversal decides which end of each byte holds the
 * first element.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using Solid.Common.Extensions;

namespace Solid.Common
{
  public class JsonBitArrayConverter : JsonConverter
  {
    public override bool CanConvert(Type ObjectType)
    {
      return ObjectType == typeof(BitArray);
    }

    public override object ReadJson(JsonReader Reader, Type ObjectType, object ExistingValue, JsonSerializer Serializer)
    {
      if (Reader.TokenType == JsonToken.String)
      {
        var Data = Serializer.Deserialize<string>(Reader);
        if (!string.IsNullOrEmpty(Data))
        {
          var Bytes = Convert.FromBase64String(Data);
          for (int i = 0, Size = Bytes.Length; i != Size; i++)
            Bytes[i] = Bytes[i].ReverseBits();

          return new BitArray(Bytes);
        }
      }

      // A non-string token, a null string and an empty string all read back as a null BitArray.
      return null;
    }

    public override void WriteJson(JsonWriter Writer, object Value, JsonSerializer Serializer)
    {
      var Bytes = (Value as BitArray).ToReverseBytes();
      Serializer.Serialize(Writer, Convert.ToBase64String(Bytes));
    }
  }
}
