/*
 * Builds JSON Web Key objects from X.509 certificate files and manages key sets of the form
 * {"keys": [...]}. OpenSet dispatches on its path to a directory scan, an existing .jwks.json file
 * or a single certificate. CreateSet turns each certificate into a JWK through Create, which picks
 * the RSA or EC builder by public-key type. CombineSet and RemoveFromSet accept either a set or a
 * lone JWK and always build a new set object, with kid serving as the identity when merging.
 */
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Solid.Common.IO;
using Solid.Common.Extensions;
using Solid.Common.Signing;

namespace Solid.Common
{
    public class Jwks
    {
        /// <summary>
        /// A single certificate file yields one bare JWK without the set wrapper, or null when its
        /// key type is unsupported; only the .jwks.json branch returns the file's parsed content.
        /// </summary>
        public static JObject OpenSet(String sourcePath)
        {
            var fi = new FileInfo(sourcePath);
            // Both checks are needed because FileInfo.Exists is false for a directory.
            if (!fi.Exists && !Directory.Exists(sourcePath))
            {
                throw new FileNotFoundException("Cannot open key set", sourcePath);
            }           
            else if (fi.IsDirectory())
            {
                return CreateSet(fi.FullName);
            }
            else if (fi.FullName.EndsWith(".jwks.json", StringComparison.InvariantCultureIgnoreCase))
            {
                return JObject.Parse(File.ReadAllText(sourcePath));
            }
            else
            {
                return Create(fi.FullName);
            }
        }

        public static JObject CreateSet(String sourcePath)
        {
            return CreateSet(new DirectoryInfo(sourcePath));
        }

        public static JObject CreateSet(DirectoryInfo sourceDir)
        {
            JArray keys = new JArray();
            // Only the top level of the directory is scanned, and the extension match is
            // case-sensitive, so a file named key.PEM is left out.
            var files = GetFilesByExtensions(sourceDir, ".der", ".pem", ".cer");
            foreach (var file in files)
            {
                JObject key = Jwks.Create(file.FullName);
                // Certificates whose key is neither RSA nor on a supported EC curve come back null
                // and are dropped.
                if (key != null)
                {
                    keys.Add(key);
                }
            }
            JObject jwkSet = new JObject
            {
                { "keys", keys }
            };
            return jwkSet;
        }

        /// <summary>
        /// Identity is the kid value alone; the haystack may be a set or a single JWK.
        /// </summary>
        private static Boolean FindInSet(JToken needleKeySet, JToken haystackKeySet)
        {
            JObject haystack = haystackKeySet as JObject;
            if (haystack != null && haystack.ContainsKey("keys"))
            {
                foreach (JToken key in haystack["keys"])
                {
                    if (key["kid"].ToString() == needleKeySet["kid"].ToString())
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (haystackKeySet["kid"].ToString() == needleKeySet["kid"].ToString())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps every key of keySet1, then adds the keys of keySet2 whose kid is not in keySet1;
        /// e.g. kids {A, B} and {B, C} give {A, B, C}. Entries of keySet2 are checked only against
        /// keySet1, not against each other.
        /// </summary>
        public static JObject CombineSet(JObject keySet1, JObject keySet2)
        {
            JArray keys = new JArray();
            if (keySet1.ContainsKey("keys"))
            {
                foreach (JToken key in keySet1["keys"])
                {
                    keys.Add(key);
                }
            }
            else
            {
                keys.Add(keySet1);
            }
            if (keySet2.ContainsKey("keys"))
            {
                foreach (JToken key in keySet2["keys"])
                {
                    if (!FindInSet(key, keySet1))
                    {
                        keys.Add(key);
                    }
                }
            }
            else
            {
                if (!FindInSet(keySet2, keySet1))
                {
                    keys.Add(keySet2);
                }
            }
            JObject jwkSet = new JObject
            {
                { "keys", keys }
            };
            return jwkSet;
        }

        /// <summary>
        /// Drops every key whose kid, x5t or x5t#S256 equals id, so any of the three identifiers
        /// written by the builders below can name a key; a lone JWK is first wrapped in an array.
        /// </summary>
        public static JObject RemoveFromSet(JObject keySet, String id)
        {
            JArray keys = new JArray();
            foreach (JToken key in keySet.ContainsKey("keys") ? keySet["keys"] : new JArray(keySet))
            {
                if ((key["kid"]?.ToString() != id) && (key["x5t"]?.ToString() != id) && (key["x5t#S256"]?.ToString() != id))
                {
                    keys.Add(key);
                }
            }
            JObject jwkSet = new JObject
            {
                { "keys", keys }
            };
            return jwkSet;
        }

        public static JObject Create(String path)
        {
            X509Certificate cert = LocalKeyStoreSigner.LoadCertificateFromFile(path);
            var pubKey = cert.GetPublicKey();
            if (pubKey is RsaKeyParameters)
            {
                return CreateFromRSACertificate(cert);
            }

            if (pubKey is ECKeyParameters)
            {
                return CreateFromECDSACertificate(cert);
            }

            return null;
        }

        private static IEnumerable<FileInfo> GetFilesByExtensions(DirectoryInfo dir, params string[] extensions)
        {
            return dir.EnumerateFiles().Where(f => extensions.Contains(f.Extension));
        }

        private static JObject CreateFromRSACertificate(X509Certificate certificate)
        {
            // Exponent and modulus are written as unsigned big-endian bytes without a sign byte,
            // so the common exponent 65537 (01 00 01) encodes as AQAB.
            var publicKey = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(certificate.CertificateStructure.SubjectPublicKeyInfo);
            String exponent = Solid.Common.Jws.Base64UrlEncode(publicKey.Exponent.ToByteArrayUnsigned());
            String modulus = Solid.Common.Jws.Base64UrlEncode(publicKey.Modulus.ToByteArrayUnsigned());
            // The kid is the base64url SHA-1 of the DER certificate, the same value as x5t, which
            // is why FindInSet and RemoveFromSet can match keys by it.
            String sha1 = Solid.Common.Jws.Base64UrlEncode(certificate.GetEncoded().ToSHA1());
            return new JObject
            {
                { "alg", JwsAlgorithmUtilities.GetFromCertificate(certificate).ToString() },
                { "e", exponent },
                { "kid", sha1 },
                { "kty", "RSA" },
                { "n", modulus },
                { "use", "sig" },
                { "x5t", sha1 },
                { "x5t#S256", Solid.Common.Jws.Base64UrlEncode(certificate.GetEncoded().ToSHA256()) }
            };
        }

        private static JObject CreateFromECDSACertificate(X509Certificate certificate)
        {
            var publicKey = (Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)certificate.GetPublicKey();
            // Normalize converts the point to affine coordinates before X and Y are read.
            String x = Solid.Common.Jws.Base64UrlEncode(publicKey.Q.Normalize().XCoord.GetEncoded());
            String y = Solid.Common.Jws.Base64UrlEncode(publicKey.Q.Normalize().YCoord.GetEncoded());
            String sha1 = Solid.Common.Jws.Base64UrlEncode(certificate.GetEncoded().ToSHA1());
            String alg;
            String crv;
            // The curve's field size picks the JWA names, and P-521 pairs with ES512 by that
            // naming. Any other size returns null, so CreateSet skips the certificate.
            switch (publicKey.Q.Curve.FieldSize)
            {
                case 256:
                    alg = "ES256";
                    crv = "P-256";
                    break;
                case 384:
                    alg = "ES384";
                    crv = "P-384";
                    break;
                case 521:
                    alg = "ES512";
                    crv = "P-521";
                    break;
                default:
                    {
                        return null;
                    }
            }
            return new JObject
            {
                { "alg", alg },
                { "kid", sha1 },
                { "kty", "EC" },
                { "crv", crv },
                { "x", x },
                { "y", y },
                { "use", "sig" },
                { "x5t", sha1 },
                { "x5t#S256", Solid.Common.Jws.Base64UrlEncode(certificate.GetEncoded().ToSHA256()) }
            };
        }
    }
}
