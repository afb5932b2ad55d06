/*
 * Converts Newtonsoft JSON trees into plain dictionaries and object arrays, and signs a token into
 * UTF-8 bytes. ToDictionary and ToArray recurse into each other through the two Process helpers.
 * As a result every nested JObject becomes a dictionary and every JArray an object array, and the
 * case-insensitivity flag is carried down to each level.
 */
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace Solid.Common.Extensions
{
    public static class JsonExtensions
    {
        public static byte[] Sign(this JToken Token, X509Certificate2Collection Certificates, JObject JWKS = null)
        {
            // Signs with the first certificate that has a private key and also passes the whole
            // collection along; First throws InvalidOperationException when no certificate has
            // one.
            return Encoding.UTF8.GetBytes(Jws.EncodeX509(null, Token, new Signing.LocalKeyStoreSigner(Certificates.First(c => c.HasPrivateKey), Certificates), JWKS));
        }

        public static IDictionary<string, object> ToDictionary(this JObject Json, bool PropertyNameCaseInsensitive = false)
        {
            // This first pass leaves nested objects as JObject and arrays as JArray values, which
            // the next two calls replace in place. For {"a":{"b":[1]}}, key a ends up holding a
            // dictionary whose b is object[] {1L}.
            var Result = Json.ToObject<Dictionary<string, object>>();
            ProcessJObjectProperties(Result, PropertyNameCaseInsensitive);
            ProcessJArrayProperties(Result, PropertyNameCaseInsensitive);
            if(PropertyNameCaseInsensitive)
                return new Dictionary<string, object>(Result, System.StringComparer.OrdinalIgnoreCase);
            return Result;
        }

        private static void ProcessJObjectProperties(IDictionary<string, object> PropertyValuePairs, bool PropertyNameCaseInsensitive)
        {
            // Keys are gathered with ToList before any assignment because replacing values while
            // enumerating the dictionary would throw.
            PropertyValuePairs.Select(Property => { var Key = Property.Key; return new { Property, Key }; })
                              .Select(p => new { p, Value = p.Property.Value })
                              .Where(p => p.Value is JObject)
                              .Select(p => p.p.Key)
                              .ToList().ForEach(delegate(string PropertyName){ PropertyValuePairs[PropertyName] = ToDictionary((JObject)PropertyValuePairs[PropertyName], PropertyNameCaseInsensitive); });
        }

        private static void ProcessJArrayProperties(IDictionary<string, object> PropertyValuePairs, bool PropertyNameCaseInsensitive)
        {
            PropertyValuePairs.Select(Property => { var Key = Property.Key; return new { Property, Key }; })
                              .Select(p => new { p, Value = p.Property.Value })
                              .Where(p => p.Value is JArray)
                              .Select(p => p.p.Key)
                              .ToList().ForEach(delegate (string PropertyName) { PropertyValuePairs[PropertyName] = ToArray((JArray)PropertyValuePairs[PropertyName], PropertyNameCaseInsensitive); });
        }

        public static object[] ToArray(this JArray Array, bool PropertyNameCaseInsensitive = false)
        {
            var Result = new object[Array.Count];
            for (int i = 0; i < Array.Count; i++)
            {
                var Current = Array[i];
                // Nested objects and arrays recurse with the same flag, so case-insensitivity
                // applies at every depth.
                if (Current is JObject)
                    Result[i] = ((JObject)Current).ToDictionary(PropertyNameCaseInsensitive);
                else if (Current is JArray)
                    Result[i] = ((JArray)Current).ToArray(PropertyNameCaseInsensitive);
                else
                    Result[i] = Current.ToObject<object>();
            }
            return Result;
        }
    }
}
