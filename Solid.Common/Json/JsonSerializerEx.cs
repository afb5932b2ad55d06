using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Newtonsoft.Json.Serialization;

namespace Solid.Common.Json {
    /// <summary>
    /// Implements Newtonsoft serializer
    /// </summary>
    public class JsonSerializerEx {
        /// <summary>
        /// Loads a JWT/JWS/JSON from a string and creates a strong object from it.
        /// </summary>
        /// <param name="JSONString">The JSON document in string form.</param>
        /// <param name="JWKS">An optional JWKS that will be used to validate a JWT/JWS.</param>
        /// <param name="Progress">An optional progress indicator.</param>
        /// <returns>A JToken</returns>
        /// <exception cref="InvalidPayloadException">Returned if an attempt was made to validate a JWT/JWS but could not be validated.</exception>
        public static JToken LoadString(string JSONString, JObject JWKS = null, IProgress<AsyncStatus> Progress = null) {
            if (!string.IsNullOrEmpty(JSONString)) {
                if (!JSONString.StartsWith("{") && !JSONString.StartsWith("[")) {
                    return Jws.DecodeX509(JSONString, (JWKS != null), JWKS);
                } else {
                    return JToken.Parse(JSONString);
                }
            }
            return null;
        }

        /// <summary>
        /// Loads a JWT/JWS/JSON from a URI and creates a strong object from it.
        /// </summary>
        /// <param name="Location">The URI.</param>
        /// <param name="JWKS">An optional JWKS that will be used to validate a JWT/JWS.</param>
        /// <param name="Progress">An optional progress indicator.</param>
        /// <returns>A JToken</returns>
        /// <exception cref="InvalidPayloadException">Returned if an attempt was made to validate a JWT/JWS but could not be validated.</exception>
        public static JToken Load(Uri Location, JObject JWKS = null, IProgress<AsyncStatus> Progress = null) {
            using (var UriStream = Location.ToReadableStream(0)) {
                var UriReader = new StreamReader(UriStream);
                return LoadString(UriReader.ReadToEnd().Trim(), JWKS, Progress);
            }
        }

        /// <summary>
        /// Loads a JWT/JWS/JSON from a Stream and creates a strong object from it.
        /// </summary>
        /// <param name="Stream">The Stream.</param>
        /// <param name="JWKS">An optional JWKS that will be used to validate a JWT/JWS.</param>
        /// <param name="Progress">An optional progress indicator.</param>
        /// <returns>A strong object</returns>
        /// <exception cref="InvalidPayloadException">Returned if an attempt was made to validate a JWT/JWS but could not be validated.</exception>
        public static T Load<T>(Stream Stream, JObject JWKS = null, IProgress<AsyncStatus> Progress = null) {
            var UriReader = new StreamReader(Stream);
            var DocToken = LoadString(UriReader.ReadToEnd().Trim(), JWKS, Progress);
            if (DocToken == null) return default(T);
            return DocToken.ToObject<T>();
        }

        /// <summary>
        /// Loads a JWT/JWS/JSON from a URI and creates a strong object from it.
        /// </summary>
        /// <param name="Location">The URI.</param>
        /// <param name="JWKS">An optional JWKS that will be used to validate a JWT/JWS.</param>
        /// <param name="Progress">An optional progress indicator.</param>
        /// <returns>A strong object</returns>
        /// <exception cref="InvalidPayloadException">Returned if an attempt was made to validate a JWT/JWS but could not be validated.</exception>
        public static T Load<T>(Uri Location, JObject JWKS = null, IProgress<AsyncStatus> Progress = null) {
            using (var UriStream = Location.ToReadableStream(0)) {
                return Load<T>(UriStream, JWKS, Progress);
            }
        }

        /// <summary>
        /// Saves a strong object to a TextWriter.
        /// </summary>
        /// <param name="Obj">The strong object to serialize to.</param>
        /// <param name="Writer">The TextWriter to serialize onto.</param>
        /// <param name="Minify">If True, then the output is minified, pretty printed otherwise.</param>
        /// <param name="Progress">An optional progress indicator.</param>
        public static void Save<T>(T Obj, TextWriter Writer, bool Minify, IProgress<AsyncStatus> Progress = null) {
            var Serializer = new JsonSerializer();
            Serializer.Converters.Add(new BitArrayConverter());
            Serializer.NullValueHandling = NullValueHandling.Ignore;

            using (var JSONWriter = new JsonTextWriter(Writer)) {
                JSONWriter.CloseOutput = false;
                if (!Minify) JSONWriter.Formatting = Formatting.Indented;
                Serializer.Serialize(JSONWriter, Obj);
                JSONWriter.Flush();
            }
        }

        /// <summary>
        /// Saves a strong object to a URI
        /// </summary>
        /// <param name="Obj">The strong object to serialize to.</param>
        /// <param name="Location">The URI.</param>
        /// <param name="Minify">If True, then the output is minified, pretty printed otherwise.</param>
        /// <param name="Progress">An optional progress indicator.</param>
        public static void Save<T>(T Obj, Uri Location, bool Minify, IProgress<AsyncStatus> Progress = null) {
            using var Ms = new DiskBackedMemoryStream();
            JsonSerializerEx.Save(Obj, new StreamWriter(Ms), Minify);
            Ms.Position = 0;
            Location.Save(Ms);
        }

        /// <summary>
        /// Deserializes a JSON document whose property names are camelCase.
        /// </summary>
        public static T DeserializeObjectCamelCase<T>(string JSONString) {
            return JsonConvert.DeserializeObject<T>(JSONString, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }
    }
}
