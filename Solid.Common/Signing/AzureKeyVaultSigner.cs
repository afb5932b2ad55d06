/*
 * Signs through the Azure Key Vault REST API: the private key stays in the vault, while
 * certificates and digests are handled locally. The constructor fixes the vault URL, key name,
 * version and authorization header, then downloads the certificate and completes its chain.
 * Construction therefore already makes network calls, and it throws if no certificate can be
 * obtained. Each GenerateSignature call computes the digest locally with ToHash and posts it to
 * the key's sign endpoint. All instances share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.Uris;

namespace Solid.Common.Signing
{
    public class AzureKeyVaultSigner : AsymmetricSigner
    {
        public static string DefaultResource = "https://vault.azure.net/";
        /// <summary>
        /// Shared by all instances; its timeout is UriHTTP.Timeout, read as seconds.
        /// </summary>
        static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(UriHTTP.Timeout)
        };

        readonly string keyVaultUrl;
        readonly string keyName;
        readonly string keyVersion;
        readonly AuthenticationHeaderValue authorizationHeader;

        public AzureKeyVaultSigner(AzureToken accessToken, string account, string keyName, string keyVersion = null)
        {
            // The account name is lowercased and used as the vault's host name.
            keyVaultUrl = $"https://{account.ToLowerInvariant()}.vault.azure.net";
            this.keyName = keyName;
            this.keyVersion = keyVersion;
            authorizationHeader = new AuthenticationHeaderValue(accessToken.TokenType, accessToken.Token);
            Certificates = GetCertificateInfo();
        }

        HttpRequestMessage CreateRequest(HttpMethod method, string requestUri)
        {
            // Every request carries the one authorization header built from the token at
            // construction.
            return new HttpRequestMessage(method, requestUri) { Headers = { Authorization = authorizationHeader } };
        }

        X509Certificate2Collection GetCertificateInfo()
        {
            Log.Report("Getting certificate info from key vault", new Dictionary<string, object>
            {
                { "keyVaultUrl", keyVaultUrl },
                { "keyName", keyName },
                { "keyVersion", keyVersion }
            });

            string value = null;

            // The secret is tried first, since its value may be a PFX holding a whole chain. Any
            // failure, including a non-success status, falls through to the certificate endpoint.
            try
            {
                var requestUri = $"{keyVaultUrl}/secrets/{keyName}/{keyVersion}/?api-version=7.4";

                using (var request = CreateRequest(HttpMethod.Get, requestUri))
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCode();
                    value = JObject.Parse(response.Content.ReadAsStringAsync().Result)["value"]?.ToString();
                }
            }
            catch
            {
                // Try again as a certificate instead
            }

            if (value == null)
            {
                // The certificate's cer field holds only the public certificate; failures here are
                // not caught and reach the constructor.
                var requestUri = $"{keyVaultUrl}/certificates/{keyName}/{keyVersion}/?api-version=7.4";

                using (var request = CreateRequest(HttpMethod.Get, requestUri))
                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCode();
                    value = JObject.Parse(response.Content.ReadAsStringAsync().Result)["cer"]?.ToString();
                }
            }

            // If neither response had the expected field, value is null and FromBase64String
            // throws.
            var bytes = Convert.FromBase64String(value);
            var contentType = X509Certificate2.GetCertContentType(bytes);
            X509Certificate2Collection certificates;

            if (contentType == X509ContentType.Cert)
            {
                certificates =
                [
                    X509CertificateLoader.LoadCertificate(bytes)
                ];
            }
            else if (contentType == X509ContentType.Pfx)
            {
                // The PFX is read with a null password.
                certificates = X509CertificateLoader.LoadPkcs12Collection(bytes, null, X509KeyStorageFlags.DefaultKeySet);
            }
            else
            {
                throw new CryptographicException($"Unsupported certificate content type: {contentType}");
            }

            return GetFullCertificateChain(certificates);
        }

        public override byte[] GenerateSignature(string algorithm, byte[] data, bool raw = false)
        {
            Log.Report("Generating signature using key vault", new Dictionary<string, object>
            {
                { "algorithm", algorithm }
            });

            // The body carries the JWA algorithm name and the base64url-encoded digest; the
            // response's value field, decoded from base64url, is the signature.
            var requestUri = $"{keyVaultUrl}/keys/{keyName}/{keyVersion}/sign?api-version=7.4";

            using (var request = CreateRequest(HttpMethod.Post, requestUri))
            {
                var payload = new JObject
                {
                    { "alg", GetSignatureAlgorithm(algorithm) },
                    { "value", Jws.Base64UrlEncode(data.ToHash(algorithm)) }
                };

                request.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

                using (var response = httpClient.Send(request))
                {
                    response.EnsureSuccessStatusCode();
                    return Jws.Base64UrlDecode(JObject.Parse(response.Content.ReadAsStringAsync().Result)["value"]?.ToString());
                }
            }
        }

        string GetSignatureAlgorithm(string algorithm)
        {
            // Maps digest names to RSASSA-PKCS1-v1_5 JWA names: SHA256 becomes RS256, for example.
            // Any other name, such as SHA1, throws while the payload is built, before any request
            // is sent, so CanGenerateSignature returns false for it without a network call.
            return algorithm switch
            {
                "SHA256" => "RS256",
                "SHA384" => "RS384",
                "SHA512" => "RS512",
                _ => throw new NotSupportedException("Unsupported signature algorithm: " + algorithm)
            };
        }

        public override DerObjectIdentifier GetEncryptionAlgorithm()
        {
            // Builds the OID from the key algorithm string of the leaf certificate.
            return new DerObjectIdentifier(LeafCertificate.GetKeyAlgorithm());
        }
    }
}
