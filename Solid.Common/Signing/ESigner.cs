/*
 * Signs hashes through a remote signing service reached over HTTP with a password-grant OAuth2
 * token. The constructor lets environment variables replace both endpoints, obtains the token,
 * then selects a credential either directly by the given alias or by searching every listed
 * credential's chain for a matching thumbprint or serial number. GenerateSignature requires a
 * credential chosen by SetSigningCertificate: it hashes the data, optionally submits it for a
 * malware scan, requests single-use activation data with a time-based OTP when needed, then asks
 * the service to sign. All requests are synchronous and carry the token in authorizationHeader.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Solid.Common.Signing
{
    public class ESigner : AsymmetricSigner
    {

        /// <summary>
        /// Default authority service endpoint
        /// </summary>
        public static string DefaultTimestampUri = "http://ts.ssl.com";

        /// <summary>
        /// Defaults for the token and signing endpoints; the constructor may replace either from
        /// ESIGNER_OAUTH2_ENDPOINT or ESIGNER_CSC_ENDPOINT, trimming any trailing slash because
        /// paths are appended with a leading slash.
        /// </summary>
        private readonly string oauth2EndpointUrl = "https://login.ssl.com";
        private readonly string cscEndpointUrl = "https://cs.ssl.com";
        /// <summary>
        /// Base64 TOTP secret kept for every authorize request, since a fresh code is computed from
        /// the current time at each signature.
        /// </summary>
        private string otpSecret;
        /// <summary>
        /// Set by GenerateAccessToken and attached by CreateAuthenticatedRequest to every later
        /// service request.
        /// </summary>
        private AuthenticationHeaderValue authorizationHeader;
        /// <summary>
        /// Null until SetSigningCertificate runs; GenerateSignature and GetEncryptionAlgorithm read
        /// the credential id and key algorithms from it.
        /// </summary>
        private CertificateInfo? signerCertificateInfo;

        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(Common.Uris.UriHTTP.Timeout) };

        /// <summary>
        /// Token response with fields mapped from the service's snake_case JSON names; TokenType
        /// and Token form the authorization header.
        /// </summary>
        private class AccessToken
        {
            [JsonProperty("access_token")]
            public string? Token;

            [JsonProperty("token_type")]
            public string? TokenType;

            [JsonProperty("refresh_token")]
            public string? RefreshToken;

            [JsonProperty("expires_in")]
            public int ExpiresIn;

            [JsonProperty("created_at")]
            public long CreatedAt;
        };

        /// <summary>
        /// Credential details returned by the info request, including the base64 chain and the PIN
        /// and OTP requirements that decide what GetSignatureActivationData sends.
        /// </summary>
        public struct CertificateInfo
        {
            /// <summary>
            /// Explicit is the value the private constructor sets and the only mode for which
            /// GetSignatureActivationData checks PIN and OTP presence.
            /// </summary>
            public enum AuthenticationModes
            {
                Explicit,       // SDK Only: Allow user to select from the available authentication modes.
                Implicit,       // CSC API v1.0.4.0
                Oauth2Code,     // CSC API v1.0.4.0
                Oauth2Token     // CSC API v1.0.4.0
            };

            public class KeyInfo
            {
                public string? Status;
                [JsonProperty("algo")]
                public string[]? Algorithms;
                [JsonProperty("len")]
                public int Length;
                public string? Curve;

                /// <summary>
                /// Builds a log payload in which status and length always appear, while curve is
                /// added only when set.
                /// </summary>
                public OrderedDictionary<string, object> ToOrderedDictionary()
                {
                    var result = new OrderedDictionary<string, object>
                    {
                        { "status", Status! },
                        { "length", Length }
                    };
                    if (!string.IsNullOrEmpty(Curve))
                    {
                        result["curve"] = Curve;
                    }
                    return result;
                }
            }

            public class CertificateChainInfo
            {
                public string? Status;
                public string[]? Certificates;
                public string? IssuerDN;
                public string? SerialNumber;
                public string? SubjectDN;
                public string? ValidFrom;
                public string? ValidTo;
            }

            public class PinInfo
            {
                public string? Presence;
                public string? Format;
                public string? Label;
                public string? Description;

                /// <summary>
                /// Presence always appears in the log payload, even when null; format, label and
                /// description are added only when non-empty.
                /// </summary>
                public OrderedDictionary<string, object> ToOrderedDictionary()
                {
                    var result = new OrderedDictionary<string, object>
                    {
                        { "presence", Presence! }
                    };
                    if (!string.IsNullOrEmpty(Format))
                    {
                        result["format"] = Format;
                    }
                    if (!string.IsNullOrEmpty(Label))
                    {
                        result["label"] = Label;
                    }
                    if (!string.IsNullOrEmpty(Description))
                    {
                        result["description"] = Description;
                    }
                    return result;
                }
            }

            public class OtpInfo
            {
                public string? Presence;
                public string? Format;
                public string? Type;
                public string? Label;
                public string? Description;

                /// <summary>
                /// Presence, format and type are always logged, even when null, while label and
                /// description are added only when non-empty.
                /// </summary>
                public OrderedDictionary<string, object> ToOrderedDictionary()
                {
                    var result = new OrderedDictionary<string, object>
                    {
                        { "presence", Presence! },
                        { "format", Format! },
                        { "type", Type! }
                    };
                    if (!string.IsNullOrEmpty(Label))
                    {
                        result["label"] = Label;
                    }
                    if (!string.IsNullOrEmpty(Description))
                    {
                        result["description"] = Description;
                    }
                    return result;
                }
            }

            public string? Id;
            public string? Description;
            public KeyInfo? Key;

            [JsonProperty("cert")]
            public CertificateChainInfo? Certificate;
            public AuthenticationModes AuthMode;
            public string? SCAL;
            public PinInfo? Pin;
            public OtpInfo? Otp;
            public bool MultiSign;
            [JsonProperty("lang")]
            public string? Language;

            /// <summary>
            /// Initializes every field, leaving AuthMode as Explicit and all details empty apart
            /// from the id.
            /// </summary>
            private CertificateInfo(string id)
            {
                Id = id;
                Description = null;
                Key = null;
                Certificate = null;
                AuthMode = AuthenticationModes.Explicit;
                SCAL = null;
                Pin = null;
                Otp = null;
                MultiSign = false;
                Language = null;
            }

            /// <summary>
            /// Gets the certificate chain
            /// </summary>
            /// <returns>A collection of X.509 v3 certificates</returns>
            public X509Certificate2Collection GetCertificateChain()
            {
                X509Certificate2Collection result = new X509Certificate2Collection();
                // Each entry is base64 DER and the service's order is kept; this needs the cert
                // section that GetCertificateInfo requests with certInfo set and certificates set
                // to chain.
                foreach (string base64Certificate in Certificate.Certificates)
                {
                    var derCert = Convert.FromBase64String(base64Certificate);
                    result.Add(X509CertificateLoader.LoadCertificate(derCert));
                }

                return result;
            }

            /// <summary>
            /// Log payload for SetSigningCertificate; the key, pin and otp sections appear only
            /// when the response included them, and the certificate chain is not logged.
            /// </summary>
            public OrderedDictionary<string, object> ToOrderedDictionary()
            {
                var result = new OrderedDictionary<string, object>
                {
                    { "id", Id! },
                    { "description", Description! },
                    { "authMode", AuthMode },
                    { "multiSign", MultiSign },
                    { "language", Language! }
                };
                if (Key != null)
                {
                    result["key"] = Key.ToOrderedDictionary();
                }
                if (Pin != null)
                {
                    result["pin"] = Pin.ToOrderedDictionary();
                }
                if (Otp != null)
                {
                    result["otp"] = Otp.ToOrderedDictionary();
                }
                return result;
            }
        };

        /// <summary>
        /// Response of the list request; its ids feed the fallback search in the constructor.
        /// </summary>
        private struct CertificateList
        {
            public string[]? CredentialIDs;
        };

        /// <summary>
        /// Scan settings response; when the flag is absent it stays false and GenerateSignature
        /// requests no scan.
        /// </summary>
        public class MalwareSettings
        {
            [JsonProperty("malware_scan_enabled")]
            public bool Enabled;
        };

        /// <summary>
        /// Activation data from the authorize request, passed as SAD to the signHash request that
        /// follows.
        /// </summary>
        public class SignatureActivationData
        {
            [JsonProperty("SAD")]
            public string? Value;
        };

        /// <summary>
        /// signHash response; GenerateSignature sends one hash and decodes the first entry.
        /// </summary>
        private struct SignHash
        {
            public string[]? Signatures;
        };



        /// <summary>
        /// Creates a new eSigner instance
        /// </summary>
        /// <param name="username">Username for signing service account</param>
        /// <param name="password">Password for signing service account</param>
        /// <param name="otpSecret">Base64 encoded TOTP secret for OTP generation</param>
        /// <param name="keyAlias">Fingerprint/serial of the certificate to use</param>
        /// <exception cref="Exception"></exception>
        public ESigner(string clientId, string clientSecret, string username, string password, string otpSecret, string keyAlias)
        {
            string? envOauth2Url = Environment.GetEnvironmentVariable("ESIGNER_OAUTH2_ENDPOINT");
            if (envOauth2Url != null)
                this.oauth2EndpointUrl = envOauth2Url.TrimEnd('/');
            string? envCscUrl = Environment.GetEnvironmentVariable("ESIGNER_CSC_ENDPOINT");
            if (envCscUrl != null)
                this.cscEndpointUrl = envCscUrl.TrimEnd('/');
            this.otpSecret = otpSecret;

            // The token must exist before any lookup below, since every credential request carries
            // the header it sets.
            GenerateAccessToken(clientId, clientSecret, username, password);
            try
            {
                // Attempt to directly locate certificate with matching credential id
                var certInfo = GetCertificateInfo(keyAlias);
                SetSigningCertificate(certInfo);
                return;
            }
            catch { /* ignore */ }

            // Attempt to match against certificate fingerprint or serial number
            string[] credentialIds = GetCertificateList();
            // Every certificate in each chain is compared, issuers included, case-insensitively
            // against the thumbprint and serial text, and the first credential with a match is
            // selected; for example an alias in lower-case hex still matches an upper-case
            // Thumbprint.
            foreach (string credentialId in credentialIds)
            {
                var certInfo = GetCertificateInfo(credentialId);
                foreach (var certificate in certInfo.GetCertificateChain())
                {
                    if (string.Compare(certificate.Thumbprint, keyAlias, true) == 0 ||
                        string.Compare(certificate.SerialNumber, keyAlias, true) == 0)
                    {
                        SetSigningCertificate(certInfo);
                        return;
                    }
                }
            }

            // Reached only when neither the direct lookup nor any listed chain matched the alias.
            throw new Exception($"Unable to locate signing certificate {keyAlias}");
        }



        /// <summary>
        /// Requests access token from signing service
        /// </summary>
        /// <param name="clientId">Signing service client id</param>
        /// <param name="username">Username for signing service account</param>
        /// <param name="password">Password for signing service account</param>
        private void GenerateAccessToken(string clientId, string? clientSecret, string username, string password)
        {
            // Password-grant request sent as a JSON body; client_secret is added only when
            // non-empty, so an empty string and null behave alike.
            JObject tokenRequest = new JObject
            {
                ["client_id"] = clientId,
                ["grant_type"] = "password",
                ["username"] = username,
                ["password"] = password
            };
            if (!string.IsNullOrEmpty(clientSecret))
            {
                tokenRequest["client_secret"] = clientSecret;
            }

            Log.Report("Requesting access token for signing service", new OrderedDictionary<string, object>
            {
                { "oauth2Endpoint", oauth2EndpointUrl },
                { "cscEndpoint", cscEndpointUrl }
            });

            using (var request = new HttpRequestMessage(HttpMethod.Post, oauth2EndpointUrl + "/oauth2/token"))
            {
                request.Content = new StringContent(tokenRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                    var responseText = responseTask.Result;
                    var accessToken = JObject.Parse(responseText).ToObject<AccessToken>();
                    // Scheme and value come from token_type and access_token; the header replaces
                    // any earlier one and is reused by all later requests.
                    authorizationHeader = new AuthenticationHeaderValue(accessToken.TokenType, accessToken.Token);
                }
            }
        }

        /// <summary>
        /// Every service call except the token request is built here so that it carries the current
        /// authorization header.
        /// </summary>
        private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string requestUri)
        {
            return new HttpRequestMessage(method, requestUri) { Headers = { Authorization = authorizationHeader } };
        }

        /// <summary>
        /// Gets certificate and key information for the specified credential id
        /// </summary>
        /// <param name="credentialId">Credential id for signing certificate</param>
        /// <returns>Signing certificate information</returns>
        public CertificateInfo GetCertificateInfo(string credentialId)
        {
            // Asks for the full chain plus certificate and authorization details; the chain feeds
            // GetCertificateChain and the PIN and OTP info feed GetSignatureActivationData.
            JObject serviceRequest = new JObject
            {
                ["credentialID"] = credentialId,
                ["certificates"] = "chain",
                ["certInfo"] = true,
                ["authInfo"] = true
            };

            Log.Report("Requesting certificate information from signing service", new OrderedDictionary<string, object>
            {
                { "credentialId", credentialId }
            });

            using (var request = CreateAuthenticatedRequest(HttpMethod.Post, cscEndpointUrl + "/csc/v0/credentials/info"))
            {
                request.Content = new StringContent(serviceRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                    var responseBody = responseTask.Result;
                    var result = JObject.Parse(responseBody).ToObject<CertificateInfo>();
                    // The id is set from the argument, so later authorize and signHash requests
                    // use the exact id that was looked up, whatever the response body holds.
                    result.Id = credentialId;
                    return result;
                }
            }
        }

        /// <summary>
        /// Set signing service signing certificate
        /// </summary>
        /// <param name="certificateInfo">Signing certificate information</param>
        public void SetSigningCertificate(CertificateInfo certificateInfo)
        {
            signerCertificateInfo = certificateInfo;
            // The chain is decoded now, so a credential with a missing or malformed chain fails at
            // selection instead of at signing time.
            Certificates = certificateInfo.GetCertificateChain();

            Log.Report("Signing certificate extended information", certificateInfo.ToOrderedDictionary());
        }

        /// <summary>
        /// Gets list of available signing certificates
        /// </summary>
        /// <returns>An array of credential ids</returns>
        public string[] GetCertificateList()
        {
            Log.Report("Requesting certificate list from signing service");

            // The request carries a fixed clientData value; the response is reduced to its
            // credential id array.
            JObject serviceRequest = new JObject
            {
                ["clientData"] = "EVCS"
            };
            using (var request = CreateAuthenticatedRequest(HttpMethod.Post, cscEndpointUrl + "/csc/v0/credentials/list"))
            {
                request.Content = new StringContent(serviceRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                    var responseBody = responseTask.Result;
                    var certificateList = JObject.Parse(responseBody).ToObject<CertificateList>();
                    return certificateList.CredentialIDs!;
                }
            }
        }



        /// <summary>
        /// Determines if virus scanning is active for the certificate credential id
        /// </summary>
        /// <param name="credentialId"></param>
        /// <returns></returns>
        public bool IsScanningEnabled(string credentialId)
        {
            Log.Report("Requesting scan settings from signing service");

            // This endpoint takes the snake_case key credential_id, unlike the CSC requests, which
            // send credentialID.
            JObject serviceRequest = new JObject
            {
                ["credential_id"] = credentialId
            };
            using (var request = CreateAuthenticatedRequest(HttpMethod.Post, cscEndpointUrl + "/scan/settings"))
            {
                request.Content = new StringContent(serviceRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                    var responseBody = responseTask.Result;
                    return JObject.Parse(responseBody).ToObject<MalwareSettings>().Enabled;
                }
            }
        }

        /// <summary>
        /// Initiates virus scanning on the specified files
        /// </summary>
        /// <param name="credentialId"></param>
        /// <param name="hashToSign"></param>
        /// <param name="hashToScan"></param>
        /// <exception cref="HttpRequestException"></exception>
        public void Scan(string credentialId, byte[] hashToSign, byte[] hashToScan)
        {
            Log.Report("Requesting scan from signing service");

            // Sends the hash that will be signed together with a separate hash of the content to
            // scan; only the response status code is checked.
            JObject serviceRequest = new JObject
            {
                ["credential_id"] = credentialId,
                ["hash_to_sign"] = Convert.ToBase64String(hashToSign),
                ["hash_to_scan"] = Convert.ToBase64String(hashToScan)
            };
            using (var request = CreateAuthenticatedRequest(HttpMethod.Post, cscEndpointUrl + "/scan/hash"))
            {
                request.Content = new StringContent(serviceRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                }
            }
        }



        /// <summary>
        /// Generates TOTPCODE using the LT HOTP algorithm
        /// </summary>
        /// <param name="otpSecret">Base64 encoded secret for OTP generation</param>
        /// <returns>6 digit time-based OTP code</returns>
        private string GenerateOtp(string otpSecret)
        {
            // The time step is whole Unix seconds divided by 30, so the code changes every 30
            // seconds; it is hashed as 8 big-endian bytes, hence the reversal on little-endian
            // machines.
            byte[] timeStep = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(timeStep);

            byte[] key = Convert.FromBase64String(otpSecret);
            using (HMACSHA1 hmac = new HMACSHA1(key))
            {
                byte[] hash = hmac.ComputeHash(timeStep);
                // Dynamic truncation: the low four bits of the last hash byte pick an offset from
                // 0 to 15, which stays inside the 20-byte SHA-1 output, and four bytes from there
                // form a 31-bit number with the top bit masked. For example a last byte of 0x5A
                // gives offset 10 and reads bytes 10 to 13; that number modulo 1000000,
                // zero-padded, is the code, so 42 becomes 000042.
                int offset = hash[hash.Length - 1] & 0x0F;
                int binary = ((hash[offset] & 0x7F) << 24) | ((hash[offset + 1] & 0xFF) << 16) | ((hash[offset + 2] & 0xFF) << 8) | (hash[offset + 3] & 0xFF);
                int otp = binary % 1000000;
                return otp.ToString("D6");
            }
        }

        /// <summary>
        /// Acquires SAD for the specified file hash
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public string GetSignatureActivationData(CertificateInfo certificateInfo, byte[] hash)
        {
            // Requests activation data for exactly one signature over this one hash, so every
            // signature needs a new call.
            JObject serviceRequest = new JObject
            {
                ["credentialID"] = certificateInfo.Id,
                ["numSignatures"] = 1,
                ["hash"] = new JArray(Convert.ToBase64String(hash))
            };

            // Only Explicit mode adds credentials here. PIN presence must be exactly the string
            // false, and a missing Pin section also throws, since null differs from false. The OTP
            // is added unless its presence is false, including when the Otp section is missing.
            // Other modes send just the id and the hash.
            if (certificateInfo.AuthMode == CertificateInfo.AuthenticationModes.Explicit)
            {
                if (certificateInfo.Pin?.Presence != "false")
                {
                    throw new Exception("Pin required for authentication");
                }
                if (certificateInfo.Otp?.Presence != "false")
                {
                    serviceRequest["OTP"] = GenerateOtp(otpSecret);
                }
            }

            using (var request = CreateAuthenticatedRequest(HttpMethod.Post, cscEndpointUrl + "/csc/v0/credentials/authorize"))
            {
                request.Content = new StringContent(serviceRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                    var responseBody = responseTask.Result;
                    var result = JObject.Parse(responseBody).ToObject<SignatureActivationData>();
                    return result.Value!;
                }
            }
        }



        /// <summary>
        /// Generates a digital signature for the specified data and algorithm
        /// </summary>
        /// <param name="data">Data to be signed</param>
        /// <param name="algorithm">Hash algorithm to be used</param>
        /// <param name="raw">If true, return raw signature without removing digest algorithm</param>
        /// <returns>A byte array containing the digital signature. The format of the signature depends on the key type.</returns>
        public override byte[] GenerateSignature(string algorithm, byte[] data, bool raw = false)
        {
            // SetSigningCertificate must have run; the constructor calls it before returning
            // normally.
            if (!signerCertificateInfo.HasValue)
            {
                throw new Exception("Invalid signing certificate selected");
            }

            // This hash, made with the requested algorithm, is what gets scanned, authorized and
            // signed; the scan also receives a SHA256 hash of the data whatever the algorithm.
            byte[] hash = data.ToHash(algorithm);
            if (IsScanningEnabled(signerCertificateInfo.Value.Id!))
            {
                Scan(signerCertificateInfo.Value.Id!, hash, data.ToHash("SHA256"));
            }
            // Friendly names such as SHA256 resolve to the standard hash OID sent as hashAlgo.
            var oid = Oid.FromFriendlyName(algorithm, OidGroup.HashAlgorithm);

            JObject serviceRequest = new JObject();
            serviceRequest.Add("credentialID", signerCertificateInfo.Value.Id);
            serviceRequest.Add("hash", new JArray(Convert.ToBase64String(hash)));
            serviceRequest.Add("hashAlgo", oid.Value);
            // Activation data is fetched right before signing and bound to the same hash, so any
            // OTP it needs comes from the current 30-second window.
            serviceRequest.Add("SAD", GetSignatureActivationData(signerCertificateInfo.Value, hash));
            // signAlgo is the first algorithm OID that the credential's key lists, taken through
            // GetEncryptionAlgorithm.
            serviceRequest.Add("signAlgo", GetEncryptionAlgorithm().ToString());

            Log.Report("Requesting signature from signing service", new OrderedDictionary<string, object>
            {
                { "algorithm", algorithm }
            });

            using (var request = CreateAuthenticatedRequest(HttpMethod.Post, cscEndpointUrl + "/csc/v0/signatures/signHash"))
            {
                request.Content = new StringContent(serviceRequest.ToString(), Encoding.UTF8, "application/json");
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseTask = response.Content.ReadAsStringAsync();
                    responseTask.Wait();
                    var responseBody = responseTask.Result;
                    var result = JObject.Parse(responseBody).ToObject<SignHash>();
                    // One hash was sent, so the first signature is the result, returned as decoded
                    // raw bytes.
                    return Convert.FromBase64String(result.Signatures![0]);
                }
            }
        }

        /// <summary>
        /// Gets the encryption algorithm object identifier of the certificate
        /// </summary>
        /// <returns>DER certificate object identifier</returns>
        public override DerObjectIdentifier GetEncryptionAlgorithm()
        {
            // Reads the first entry of the key's algo list as an OID string; this needs a selected
            // credential whose info included key algorithms.
            return new DerObjectIdentifier(signerCertificateInfo?.Key!.Algorithms![0]);
        }
    }
}
