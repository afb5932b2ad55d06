/*
 * Reads and writes JSON objects through streams, URIs and text writers. Loading from a URI reads
 * and trims the whole text; if that text opens with neither a brace nor a bracket, it is decoded
 * with Jws.DecodeX509 before parsing. Saving to a URI serializes into a buffered stream, then
 * rewinds it and hands it to the URI's Save extension.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.Common
{
  public class JsonFile
  {
    public static T Load<T>(Stream Stream)
    {
      return Stream.FromJsonStream<T>();
    }

    public static T Load<T>(Uri Location)
    {
      using (var Stream = Location.ToReadableStream())
      {
        try
        {
          var Json = new StreamReader(Stream).ReadToEnd().Trim();
          // Blank content gives default(T) instead of a parse error.
          if (string.IsNullOrEmpty(Json))
            return default(T);

          if (!Json.StartsWith("{") && !Json.StartsWith("["))
            Json = Jws.DecodeX509(Json, false).ToString();

          return Json.FromJsonString<T>();
        }
        finally
        {
          Stream.Close();
        }
      }
    }

    public static void Save<T>(T Obj, TextWriter Writer, bool Minify)
    {
      var Serializer = new JsonSerializer();
      Serializer.Converters.Add(new JsonBitArrayConverter());
      Serializer.NullValueHandling = NullValueHandling.Ignore;

      using (var JsonWriter = new JsonTextWriter(Writer))
      {
        // Keeps the caller's writer open when the JSON writer is disposed, so the stream
        // underneath is still usable afterwards.
        JsonWriter.CloseOutput = false;
        if (!Minify)
          JsonWriter.Formatting = Formatting.Indented;

        Serializer.Serialize(JsonWriter, Obj);
        JsonWriter.Flush();
      }
    }

    public static void Save<T>(T Obj, Uri Location, bool Minify)
    {
      using (var Stream = new DiskBackedMemoryStream())
      {
        try
        {
          Save(Obj, new StreamWriter(Stream), Minify);
          // JsonWriter.Flush has already pushed the text through the StreamWriter into the stream.
          // Rewinding lets Location.Save read it from the start.
          Stream.Position = 0;
          Location.Save(Stream);
        }
        finally
        {
          if (Stream != null)
            Stream.Close();
        }
      }
    }
  }
}
