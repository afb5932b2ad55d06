/*
 * XmlSerializer wrappers that write an object as indented UTF-8 XML without a byte-order mark to a
 * string, a file or a memory stream. Two more methods read it back from a string or a file. The
 * type argument T, not the object's runtime type, selects the serializer, so data must be a T.
 */
namespace Solid.Common.Extensions {
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    // http://stackoverflow.com/questions/20644793/a-mapping-from-rest-to-soap-using-wcf
   public static class Serialization {
        /// <summary>
        /// The XmlWriter must be disposed before ToArray so its buffered output is flushed;
        /// CloseOutput false keeps the MemoryStream readable afterwards.
        /// </summary>
        public static string SerializeToString<T>(object data) {
            using (var stream = new MemoryStream()) {
                var settings = new XmlWriterSettings() {
                    Indent = true,
                    Encoding = new UTF8Encoding(false),
                    CloseOutput = false,
                    CheckCharacters = true
                };

                using (var writer = XmlWriter.Create(stream, settings)) {
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(writer, data);
                }
                // No byte-order mark was written, so the decoded string does not begin with
                // U+FEFF.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
        public static void Serialize<T>(string path, object data) {
            // FileMode.Create overwrites an existing file from the start.
            using (var stream = new FileStream(path, FileMode.Create)) {
                var writer = new XmlTextWriter(stream, new UTF8Encoding(false)) {
                    Formatting = Formatting.Indented
                };
                var serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(writer, data);
            }
        }
        /// <summary>
        /// The stream stays open with its position after the written XML, so a reader must seek
        /// back to the start first.
        /// </summary>
        public static void Serialize<T>(MemoryStream stream, object data) {
            var writer = new XmlTextWriter(stream, new UTF8Encoding(false)) {
                Formatting = Formatting.Indented
            };
            var serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(writer, data);
        }

        public static T DeserializeFromString<T>(string data) {
            T deserialized = default(T);

            using (var stream = new StringReader(data)) {
                var reader = new XmlTextReader(stream) {
                    DtdProcessing = DtdProcessing.Prohibit
                };
                var serializer = new XmlSerializer(typeof(T));
                deserialized = (T)serializer.Deserialize(reader);
            }

            return deserialized;
        }

        public static T Deserialize<T>(string path) {
            T deserialized = default(T);

            // A missing file yields default(T), e.g. null for a class, instead of throwing.
            if (File.Exists(path)) {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var serializer = new XmlSerializer(typeof(T));
                    deserialized = (T)serializer.Deserialize(stream);
                }
            }

            return deserialized;
        }
    }
}
