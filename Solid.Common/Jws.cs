/*
 * Produces and reads JWS compact serializations, three base64url segments
 * header.payload.signature, signed with a certificate-backed signer, a PEM key or an HMAC secret.
 * Each Encode method copies the caller's header, fills in typ and alg, and serializes header and
 * payload without whitespace. It then signs the UTF-8 bytes of the first two segments joined by a
 * dot. Decoding starts with DecodeParse, which splits and parses the token and keeps those same
 * signed bytes. DecodeKey checks an HMAC, while DecodeX509 takes a public key from the header's
 * x5c chain or from a JWKS.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;
using Solid.Common.Signing;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Solid.Common
{
    /// <summary>
    /// Parsed token parts as returned by DecodeParse; nothing here has been verified.
    /// </summary>
    public class JwsDecodeData
    {
        public JwsDecodeData(JObject header, JObject payload, byte[] signature, byte[] bytesToSign)
        {
            this.Signature = signature;
            this.BytesToSign = bytesToSign;
            this.Header = header;
            this.Payload = payload;
        }

        public byte[] Signature
        {
            get;
            private set;
        }

        /// <summary>
        /// The header and payload segments exactly as they appeared in the token, joined by a dot.
        /// Verification runs over these rather than over re-serialized JSON, which could differ in
        /// key order or spacing.
        /// </summary>
        public byte[] BytesToSign
        {
            get;
            private set;
        }

        public JObject Header
        {
            get;
            private set;
        }

        public JObject Payload
        {
            get;
            private set;
        }
    }

    [Serializable]
    public class JwsException : Exception
    {
        public JwsException(string message) : base(message) { }
        public JwsException(string message, Exception inner) : base(message, inner) { }
    }

    public class Jws
    {

        /// <summary>
        /// Accepts a set or a lone JWK and returns the first key whose alg matches ignoring case
        /// and whose property equals value case-sensitively; keys without an alg entry never match.
        /// </summary>
        private static JObject SearchJWKS(JObject jwks, string algorithm, string property, string value)
        {
            JArray keys = null;
            if (jwks.ContainsKey("keys"))
            {
                keys = jwks["keys"] as JArray;
            }
            else
            {
                keys = new JArray() { jwks };
            }
            foreach (JObject key in keys)
            {
                if (key.ContainsKey("alg") && key.ContainsKey(property) &&
                    String.Compare((string)key["alg"], algorithm, true) == 0 &&
                    String.Compare((string)key[property], value) == 0)
                {
                    return key; // Found
                }
            }
            // Not found
            return null;
        }

        /// <summary>
        /// header is merged into a new object, so the caller's JObject is not changed; any alg in
        /// it is replaced by the one derived from the leaf certificate.
        /// </summary>
        public static String EncodeX509(JObject header, JToken payload, AsymmetricSigner signer, JObject? jwks = null)
        {
            var segments = new List<string>();
            JObject jutHeader = new JObject();
            jutHeader.Merge(header);
            if (!jutHeader.ContainsKey("typ"))
            {
                jutHeader["typ"] = "JWS";
            }

            // Add the certificate chain
            JArray certs = new JArray();
            foreach (var cert in signer.Certificates)
            {
                // x5c entries use standard padded base64, not base64url, in the signer's
                // certificate order; KeyFromX5C reads the first entry as the leaf.
                certs.Add(Convert.ToBase64String(cert.GetRawCertData()));
            }
            jutHeader["x5c"] = certs;
            jutHeader["x5t#S256"] = Jws.Base64UrlEncode(signer.LeafCertificate.RawData.ToSHA256()); ;
            jutHeader["x5t"] = Jws.Base64UrlEncode(signer.LeafCertificate.RawData.ToSHA1());

            JwsAlgorithm alg = JwsAlgorithmUtilities.GetFromCertificate(signer.LeafCertificate);
            jutHeader["alg"] = alg.ToString();
            // With a JWKS, the matching entry's kid is copied into the header so verifiers can
            // find the key by kid. The x5t#S256 thumbprint is tried before x5t, and both lookups
            // need the same alg. If neither matches, encoding stops with ArgumentException.
            if (jwks != null)
            {
                var item = SearchJWKS(jwks, (string)jutHeader["alg"], "x5t#S256", (string)jutHeader["x5t#S256"]);
                if (item == null)
                {
                    item = SearchJWKS(jwks, (string)jutHeader["alg"], "x5t", (string)jutHeader["x5t"]);
                }
                if (item != null && item.ContainsKey("kid"))
                {
                    jutHeader["kid"] = item["kid"];
                }
                else
                {
                    throw new ArgumentException("JWKS doesn't contain issuer information");
                }
            }

            byte[] headerBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jutHeader, Newtonsoft.Json.Formatting.None));
            // payload may be any JToken, but DecodeParse parses the payload as a JObject, so only
            // object payloads can be decoded again.
            byte[] payloadBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None));

            segments.Add(Jws.Base64UrlEncode(headerBytes));
            segments.Add(Jws.Base64UrlEncode(payloadBytes));
            var stringToSign = string.Join(".", segments.ToArray());

            var bytesToSign = Encoding.UTF8.GetBytes(stringToSign);
            // The bytes signed are the text of the two base64url segments and the dot, not the raw
            // JSON.
            byte[] signature = signer.GenerateSignature(alg.GetHashAlgorithm(), bytesToSign, true);

            segments.Add(Jws.Base64UrlEncode(signature));

            return string.Join(".", segments.ToArray());
        }

        /// <summary>
        /// Unlike EncodeX509, the header carries no certificate or kid, and the caller chooses alg;
        /// the curve passed to LoadFromPem is derived from that algorithm.
        /// </summary>
        public static String EncodePem(JObject header, JToken payload, JwsAlgorithm algorithm, String pem)
        {
            var segments = new List<string>();
            JObject jutHeader = new JObject();
            jutHeader.Merge(header);
            if (!jutHeader.ContainsKey("typ"))
            {
                jutHeader["typ"] = "JWS";
            }
            jutHeader["alg"] = algorithm.ToString();

            byte[] headerBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jutHeader, Newtonsoft.Json.Formatting.None));
            byte[] payloadBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None));

            segments.Add(Jws.Base64UrlEncode(headerBytes));
            segments.Add(Jws.Base64UrlEncode(payloadBytes));
            String stringToSign = string.Join(".", segments.ToArray());

            byte[] bytesToSign = Encoding.UTF8.GetBytes(stringToSign);
            var signer = LocalKeyStoreSigner.LoadFromPem(pem, algorithm.TryGetECCurve());
            byte[] signature = signer.GenerateSignature(algorithm.GetHashAlgorithm(), bytesToSign, true);
            segments.Add(Jws.Base64UrlEncode(signature));

            return string.Join(".", segments.ToArray());
        }

        /// <summary>
        /// Only HS256, HS384 and HS512 are accepted, with key as the shared secret. Any other
        /// algorithm throws JwsException after the header and payload have already been encoded.
        /// </summary>
        public static String EncodeKey(JObject header, JToken payload, byte[] key, JwsAlgorithm algorithm)
        {
            var segments = new List<string>();
            JObject jutHeader = new JObject();
            jutHeader.Merge(header);
            jutHeader["alg"] = algorithm.ToString();
            if (!jutHeader.ContainsKey("typ"))
            {
                jutHeader["typ"] = "JWS";
            }

            byte[] headerBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jutHeader, Newtonsoft.Json.Formatting.None));
            byte[] payloadBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.None));

            segments.Add(Jws.Base64UrlEncode(headerBytes));
            segments.Add(Jws.Base64UrlEncode(payloadBytes));
            var stringToSign = string.Join(".", segments.ToArray());

            var bytesToSign = Encoding.UTF8.GetBytes(stringToSign);
            byte[] signature = null;
            switch (algorithm)
            {
                case JwsAlgorithm.HS256:
                case JwsAlgorithm.HS384:
                case JwsAlgorithm.HS512:
                    signature = LocalKeyStoreSigner.GenerateHMACSignature(algorithm.GetHashAlgorithm(), key, bytesToSign);
                    break;
                default:
                    throw new JwsException("Invalid algorithm");
            }
            segments.Add(Jws.Base64UrlEncode(signature));

            return string.Join(".", segments.ToArray());
        }

        /// <summary>
        /// Splits, base64url-decodes and parses the token without checking the signature, and both
        /// header and payload must be JSON objects. Any failure, including a wrong number of
        /// segments, reaches the caller as JwsException "Unable to parse token", because the inner
        /// JwsException is also caught and wrapped.
        /// </summary>
        public static JwsDecodeData DecodeParse(string token)
        {
            try
            {
                String[] parts = token.Split('.');
                if (parts.Length != 3)
                {
                    throw new JwsException("Invalid token format");
                }
                var headerSeg = parts[0];
                var payloadSeg = parts[1];
                var headerStr = Encoding.UTF8.GetString(Jws.Base64UrlDecode(headerSeg));
                var payloadStr = Encoding.UTF8.GetString(Jws.Base64UrlDecode(payloadSeg));
                var jutHeader = JObject.Parse(headerStr);
                var jutPayload = JObject.Parse(payloadStr);
                var signatureSeg = Jws.Base64UrlDecode(parts[2]);
                var bytesToSign = Encoding.UTF8.GetBytes(headerSeg + "." + payloadSeg);
                return new JwsDecodeData(jutHeader, jutPayload, signatureSeg, bytesToSign);
            }
            catch (Exception e)
            {
                throw new JwsException("Unable to parse token", e);
            }
        }

        /// <summary>
        /// With verify false, the payload is returned unchecked. With verify true, the header's alg
        /// must be an HMAC algorithm and the signature must match the HMAC of BytesToSign under
        /// key.
        /// </summary>
        public static JToken DecodeKey(String token, byte[] key, bool verify)
        {
            var decoded = DecodeParse(token);
            if (verify)
            {
                JwsAlgorithm algorithm = JwsAlgorithmUtilities.ConvertFromString((string)decoded.Header["alg"]);
                switch (algorithm)
                {
                    case JwsAlgorithm.HS256:
                    case JwsAlgorithm.HS384:
                    case JwsAlgorithm.HS512:
                        {
                            if (!LocalKeyStoreSigner.VerifyHMACSignature(algorithm.GetHashAlgorithm(), key, decoded.BytesToSign, decoded.Signature))
                            {
                                throw new JwsException("Invalid signature");
                            }
                            break;
                        }
                    default:
                        throw new JwsException("Invalid algorithm");
                }
            }
            return decoded.Payload;
        }

        /// <summary>
        /// Returns null when the header has no x5c, which DecodeX509 reports as an invalid key; an
        /// empty x5c array throws Issuer not found.
        /// </summary>
        private static AsymmetricAlgorithm? KeyFromX5C(JObject header)
        {
            JToken? x5c = header["x5c"];
            if (x5c == null) { return null; }
            X509Certificate2? leafCert = null;
            if (x5c.HasValues)
            {
                leafCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(x5c.First()!.ToString()!));
            }
            if (leafCert == null) { throw new JwsException("Issuer not found"); }
            // Perform chain validation to check for expired or revoked certificates
            X509Certificate2Collection chainCerts = new X509Certificate2Collection();
            var cc = x5c.Count();
            // Entries after the first are passed as extra chain certificates; the leaf is never
            // added to this collection.
            for (int i = 1; i < cc; i++)
            {
                var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(x5c[i]!.ToString()!));
                chainCerts.Add(cert);
            }
            if (!SignatureUtils.VerifyCertificateChain(leafCert, chainCerts))
            {
                throw new System.Security.Cryptography.CryptographicException("Certificate chain validation failed.");
            }

            // An EC key is tried first and an RSA key second; a certificate with neither gives
            // null.
            AsymmetricAlgorithm? key = leafCert.GetECDsaPublicKey();
            if (key == null)
            {
                key = leafCert.GetRSAPublicKey();
            }
            return key;
        }

        private static System.Security.Cryptography.RSA RSAPublicKeyFromJWKS(JObject keyItem)
        {
            // n and e are big-endian unsigned integers in base64url, the form
            // CreateFromRSACertificate writes.
            var param = new RSAParameters
            {
                Modulus = Jws.Base64UrlDecode((string)keyItem["n"]),
                Exponent = Jws.Base64UrlDecode((string)keyItem["e"])
            };
            return RSA.Create(param);
        }

        /// <summary>
        /// The curve is taken from the algorithm string through GetECCurveForAlgorithm, not from
        /// the key's crv entry.
        /// </summary>
        private static System.Security.Cryptography.ECDsa ECDSAPublicKeyFromJWKS(string algorithm, JObject keyItem)
        {
            // Parse the JSON Web Key and 
            // export the parameters and create a new object.
            var param = new ECParameters
            {
                Curve = JwsAlgorithmUtilities.GetECCurveForAlgorithm(algorithm),
                Q = new ECPoint()
                {
                    X = Jws.Base64UrlDecode((string)keyItem["x"]),
                    Y = Jws.Base64UrlDecode((string)keyItem["y"])
                }
            };
            return ECDsa.Create(param);
        }

        private static AsymmetricAlgorithm? PublicKeyFromJWKS(JObject jwks, string algorithm, string property, string value)
        {
            var item = SearchJWKS(jwks, algorithm, property, value);
            if (item != null)
            {
                // The key type follows the alg prefix: RS names give RSA and ES names give ECDSA.
                // Any other alg, or no matching key, yields null.
                if (algorithm.StartsWith("RS"))
                {
                    return RSAPublicKeyFromJWKS(item);
                }
                if (algorithm.StartsWith("ES"))
                {
                    return ECDSAPublicKeyFromJWKS(algorithm, item);
                }
            }
            return null;
        }

        /// <summary>
        /// Lookup order is kid, then the header's x5t#S256, then x5t, then thumbprints computed
        /// from the first x5c certificate, and the first hit wins. Here the x5c certificate only
        /// supplies thumbprints to match in the JWKS: its chain is not validated and its own key is
        /// not used.
        /// </summary>
        private static AsymmetricAlgorithm? KeyFromJWKS(JObject jwks, JObject header)
        {
            AsymmetricAlgorithm? key = null;
            if (key == null && header.ContainsKey("kid"))
            {
                key = PublicKeyFromJWKS(jwks, (string)header["alg"], "kid", (string)header["kid"]);
            }
            if (key == null && header.ContainsKey("x5t#S256"))
            {
                key = PublicKeyFromJWKS(jwks, (string)header["alg"], "x5t#S256", (string)header["x5t#S256"]);
            }
            if (key == null && header.ContainsKey("x5t"))
            {
                key = PublicKeyFromJWKS(jwks, (string)header["alg"], "x5t", (string)header["x5t"]);
            }
            if (key == null && header.ContainsKey("x5c"))
            {
                JToken x5c = (JToken)header["x5c"];
                X509Certificate2? leafCert = null;
                if (x5c.HasValues)
                {
                    leafCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(x5c.First()!.ToString()!));
                }
                if (leafCert != null)
                {
                    if (key == null)
                    {
                        // Thumbprints are recomputed from the DER bytes in the same base64url form
                        // that EncodeX509 and the Jwks builders write, e.g. 43 characters for a
                        // 32-byte SHA-256.
                        key = PublicKeyFromJWKS(jwks, (string)header["alg"], "x5t#S256", Jws.Base64UrlEncode(leafCert.RawData.ToSHA256()));
                    }
                    if (key == null)
                    {
                        key = PublicKeyFromJWKS(jwks, (string)header["alg"], "x5t", Jws.Base64UrlEncode(leafCert.RawData.ToSHA1()));
                    }
                }
            }
            return key;
        }

        /// <summary>
        /// jwks decides where the key comes from. Without it, the header's x5c chain is validated
        /// and its leaf key used; with it, the key is looked up by KeyFromJWKS. The hash follows
        /// the header's alg either way.
        /// </summary>
        public static JToken DecodeX509(String token, bool verify, JObject? jwks = null)
        {
            var decoded = DecodeParse(token);
            if (verify)
            {
                AsymmetricAlgorithm? key = null;
                if (jwks == null)
                {
                    key = KeyFromX5C(decoded.Header);
                }
                else
                {
                    key = KeyFromJWKS(jwks, decoded.Header);
                }
                if (key == null)
                {
                    throw new JwsException("Invalid key");
                }

                // Perform verification
                JwsAlgorithm algorithm = JwsAlgorithmUtilities.ConvertFromString((string)decoded.Header["alg"]);
                if (!LocalKeyStoreSigner.VerifySignature(key, decoded.BytesToSign, decoded.Signature, algorithm.GetHashAlgorithm(), raw: true))
                {
                    throw new JwsException("Invalid signature");
                }
            }
            return decoded.Payload;
        }

        public static String Base64UrlEncode(byte[] input)
        {
            // Standard base64 with padding cut at the first '=', then the two URL-unsafe
            // characters swapped: bytes FB FF give "+/8=" and then "-_8".
            return Convert.ToBase64String(input).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string input)
        {
            string s = input;
            s = s.Replace('-', '+'); // 62nd char of encoding
            s = s.Replace('_', '/'); // 63rd char of encoding
            switch (s.Length % 4) // Pad with trailing '='s
            {
                case 0: break; // No pad chars in this case
                case 2: s += "=="; break; // Two pad chars
                case 3: s += "="; break; // One pad char
                // A remainder of 1 cannot come from any byte string, because one leftover
                // character holds only 6 bits.
                default: throw new System.Exception("Illegal base64url string!");
            }
            return Convert.FromBase64String(s); // Standard base64 decoder
        }
    }
}
