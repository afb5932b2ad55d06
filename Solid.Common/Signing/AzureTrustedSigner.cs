/*
 * Signs data through a remote Azure code signing service and exposes the certificate chain the
 * service reports. The constructor stores the endpoint, account, profile and authorization header,
 * then signs random bytes once so that Certificates is filled before any caller needs it. Each
 * GenerateSignature call goes through Sign, which hashes locally, posts the digest, then polls
 * GetSigningStatus once a second until the operation succeeds, fails or outlasts signingTimeout.
 * The certificate and signature in the final status are decoded, and Certificates is replaced on
 * every call.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.X509;
using Solid.Common.Extensions;
using System.Net.Http.Headers;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Solid.Common.Logging;

namespace Solid.Common.Signing
{
    public class AzureTrustedSigner : AsymmetricSigner
    {
        /// <summary>
        /// Upper bound in seconds for how long Sign keeps polling, compared against elapsed whole
        /// Unix seconds.
        /// </summary>
        private static int signingTimeout = 60;

        /// <summary>
        /// Default authority service endpoint
        /// </summary>
        public static string DefaultTimestampUri = "http://timestamp.acs.microsoft.com";

        /// <summary>
        /// Default resource identifier
        /// </summary>
        public static string DefaultResource = "https://codesigning.azure.net/";

        private string regionEndpointUrl;
        private string account;
        private string profile;
        /// <summary>
        /// Built once from the token in the constructor and attached to every submit and status
        /// request.
        /// </summary>
        private AuthenticationHeaderValue authorization;

        /// <summary>
        /// Shared by every instance; calls use the blocking Send, so each signing step runs
        /// synchronously on the caller's thread.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(Common.Uris.UriHTTP.Timeout) };

        /// <summary>
        /// The submit response is reduced to the operation id, which is the key GetSigningStatus
        /// polls with.
        /// </summary>
        private struct SignOperation
        {
            public string OperationId;
        }

        enum SignStatus
        {
            InProgress,
            Succeeded,
            Failed
        }

        /// <summary>
        /// Shape of the status response; the status text is matched to SignStatus names, and
        /// Signature and SigningCertificate hold base64 text that GenerateSignature decodes.
        /// </summary>
        private struct SignResult
        {
            public string OperationId;
            public SignStatus Status;
            public string Signature;
            public string SigningCertificate;
            public string CounterSignature;
        }



        /// <summary>
        /// Creates a new Azure signer instance
        /// </summary>
        /// <param name="accessToken">Signing service access token</param>
        /// <param name="endpoint">Azure region endpoint</param>
        /// <param name="account">Azure account name</param>
        /// <param name="profile">Azure account profile name</param>
        public AzureTrustedSigner(AzureToken accessToken, string endpoint, string account, string profile)
        {
            // Trailing slashes are trimmed because every request path is appended with a leading
            // slash.
            regionEndpointUrl = endpoint.TrimEnd('/');
            this.account = account;
            this.profile = profile;
            authorization = new AuthenticationHeaderValue(accessToken.TokenType, accessToken.Token);

            // Acquire work certificates
            using RandomNumberGenerator rng = RandomNumberGenerator.Create();
            // A throwaway signature over 128 random bytes is requested only for its side effect:
            // GenerateSignature stores the chain from the service response in Certificates, which
            // the check below and later callers depend on.
            byte[] randomData = new byte[128];
            rng.GetBytes(randomData);
            GenerateSignature("SHA256", randomData, false);  // ignore result
            // An empty chain means no usable certificate came back, so construction fails here.
            if (Certificates.Count == 0)
            {
                throw new Exception("Unable to initialization certificate chain");
            }
        }


        /// <summary>
        /// Fetches the current state of one signing operation by id; Sign calls it repeatedly while
        /// the status is InProgress.
        /// </summary>
        private SignResult GetSigningStatus(string operationId)
        {
            Log.Report("Requesting operation status from signing service", new OrderedDictionary<string, object>
            {
                { "operationId", operationId }
            });

            // https://codesigningaccounts.{region}.codesigning.azure.net/codesigningaccounts/{codeSigningAccountName}/certificateprofiles/{certificateProfileName}/sign/{operationId}?api-version=2022-06-15-preview

            string requestUri = $"{regionEndpointUrl}/codesigningaccounts/{account}/certificateprofiles/{profile}/sign/{operationId}?api-version=2022-06-15-preview";
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri) { Headers = { Authorization = authorization } };
            using var response = httpClient.Send(request);
            response.EnsureSuccessStatusCodeEx();
            var responseTask = response.Content.ReadAsStringAsync();
            responseTask.Wait();
            var responseText = responseTask.Result;
            // Response fields are mapped onto SignResult by name, so a status string outside the
            // SignStatus names fails deserialization.
            return JObject.Parse(responseText).ToObject<SignResult>();
        }


        /// <summary>
        /// Maps the hash name given to GenerateSignature onto the service's RSA algorithm name; for
        /// example SHA384 becomes RS384, while SHA1 or a lower-case name throws
        /// NotSupportedException before any request is sent.
        /// </summary>
        private string GetSignatureAlgorithm(string algorithm)
        {
            return algorithm switch
            {
                "SHA256" => "RS256",
                "SHA384" => "RS384",
                "SHA512" => "RS512",
                _ => throw new NotSupportedException($"Unsupported signature algorithm: {algorithm}")
            };
        }

        /// <summary>
        /// Submits a digest and waits for the outcome: the data is hashed locally with the named
        /// algorithm, only the base64 digest is posted, and the returned operation id is polled
        /// until it finishes.
        /// </summary>
        private SignResult? Sign(string algorithm, byte[] data)
        {
            Log.Report("Requesting signature from signing service", new OrderedDictionary<string, object>
            {
                { "algorithm", algorithm },
                { "codeSigningAccount", account },
                { "certificateProfileName", profile },
                { "regionEndpointUrl", regionEndpointUrl }
            });

            // https://codesigningaccounts.{region}.codesigning.azure.net/codesigningaccounts/{codeSigningAccountName}/certificateprofiles/{certificateProfileName}/sign?api-version=2022-06-15-preview

            var requestJson = new JObject
            {
                ["signatureAlgorithm"] = GetSignatureAlgorithm(algorithm),
                ["digest"] = Convert.ToBase64String(data.ToHash(algorithm)),
            };
            string requestUri = $"{regionEndpointUrl}/codesigningaccounts/{account}/certificateprofiles/{profile}/sign?api-version=2022-06-15-preview";
            using var request = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = new StringContent(requestJson.ToString(), Encoding.UTF8, "application/json"), Headers = { Authorization = authorization } };
            using var response = httpClient.Send(request);
            response.EnsureSuccessStatusCodeEx();
            var responseTask = response.Content.ReadAsStringAsync();
            responseTask.Wait();
            var responseText = responseTask.Result;
            var operation = JObject.Parse(responseText).ToObject<SignOperation>();

            // Wait for assynchronous signing operation to complete
            long start = DateTimeOffset.Now.ToUnixTimeSeconds();
            SignResult? result = null;
            do
            {
                result = GetSigningStatus(operation.OperationId);
                if (result?.Status == SignStatus.Succeeded)
                    break;
                else if (result?.Status == SignStatus.InProgress)
                {
                    // An interrupted sleep ends polling early; the last status, still InProgress,
                    // then fails the check after the loop and is reported as a timeout.
                    try
                    {
                        Thread.Sleep(1000);
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                }
                else
                {
                    // Any status other than Succeeded or InProgress, such as Failed, aborts at
                    // once without waiting out the timeout.
                    throw new Exception($"Signing operation failed ({result?.Status})"); // not expected to happen
                }
            }
            while ((DateTimeOffset.Now.ToUnixTimeSeconds() - start) < signingTimeout);
            if (result?.Status != SignStatus.Succeeded)
            {
                throw new Exception("Signing operation timed out");
            }

            return result;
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
            // Sign either returns a Succeeded result or throws, so the fields read below come from
            // a completed operation.
            var signingResult = Sign(algorithm, data);

            // Decode result
            byte[] encodedCertificate = Convert.FromBase64String(signingResult?.SigningCertificate);
            // The certificate field is decoded twice: the first base64 decode yields UTF-8 text
            // that is itself base64, and decoding that text gives the DER bytes.
            byte[] derCertificate = Convert.FromBase64String(Encoding.UTF8.GetString(encodedCertificate));
            // The DER bytes are parsed with BouncyCastle and converted to a .NET certificate,
            // which GetFullCertificateChain then extends into the chain.
            X509Certificate2Collection certList = new X509Certificate2Collection { new X509Certificate2(DotNetUtilities.ToX509Certificate(new X509CertificateParser().ReadCertificate(derCertificate))) };
            // Certificates is overwritten on every signature, so it reflects the certificate from
            // the most recent service response.
            this.Certificates = GetFullCertificateChain(certList);
            return Convert.FromBase64String(signingResult?.Signature);
        }

        /// <summary>
        /// Gets the encryption algorithm object identifier of the certificate
        /// </summary>
        /// <returns>DER certificate object identifier</returns>
        public override DerObjectIdentifier GetEncryptionAlgorithm()
        {
            // Uses the key algorithm OID of the leaf certificate from the chain that
            // GenerateSignature set, which the constructor has already run once.
            return new DerObjectIdentifier(LeafCertificate.GetKeyAlgorithm());
        }
    }
}
