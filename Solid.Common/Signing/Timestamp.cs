/*
 * Gets a counter-signature over signature bytes from a timestamp server by HTTP POST, in one of
 * two wire formats. For RFC 3161 it sends a DER timestamp query over the hash of the signature
 * with a random nonce, then checks the response against that query and returns the token as CMS
 * signed data. For the Sectigo format it sends the raw signature in a base64 DER request and
 * decodes the base64 reply as CMS signed data. The request body is built once before the HTTP
 * call, which runs inside Retry.Do using the configured delay list, over a single shared
 * HttpClient.
 */
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Tsp;
using Solid.Common.Extensions;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Solid.Common.Logging;
using Solid.Common.IO;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;

namespace Solid.Common.Signing
{
    public static class Timestamp
    {
        /// <summary>
        /// Delay list passed to Retry.Do; the five default values can be replaced with the
        /// app.timestampRetryDelay configuration key.
        /// </summary>
        private static readonly int[] retryDelay =
            AppConfig.GetIntArray("app.timestampRetryDelay", [0, 15, 30, 45, 60]);
        /// <summary>
        /// One client is shared by every call; its timeout is Uris.UriHTTP.Timeout read as seconds.
        /// </summary>
        private static readonly HttpClient httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(Uris.UriHTTP.Timeout)
        };
        /// <summary>
        /// Nine random bytes, 72 bits, form the nonce of each RFC 3161 request.
        /// </summary>
        private static int maxNonceLength = 9;

        /// <summary>
        /// Accepts only the exact names "SHA1" and "SHA256"; anything else, null included, throws.
        /// </summary>
        private static string GetTimestampAlgorithm(string algorithm)
        {
            if (algorithm == "SHA1")
                return TspAlgorithms.Sha1;
            else if (algorithm == "SHA256")
                return TspAlgorithms.Sha256;
            else
                throw new Exception("Invalid algorithm used for timestamping");
        }

        /// <summary>
        /// Gets a counter-signature from the specified counter-signature authority.
        /// </summary>
        public static CmsSignedData GetCounterSignature(Uri url, byte[] signature, HashAlgorithm algorithm, TimestampFormat format = TimestampFormat.RFC3161, string? requestPolicy = null, string? userAgent = null)
        {
            // Converts the HashAlgorithm to its name and defers to the string overload.
            return GetCounterSignature(url, signature, algorithm.GetName(), format, requestPolicy, userAgent);
        }

        /// <summary>
        /// Gets a counter-signature from the specified counter-signature authority.
        /// </summary>
        public static CmsSignedData GetCounterSignature(Uri url, byte[] signature, string? algorithm = null, TimestampFormat format = TimestampFormat.RFC3161, string? requestPolicy = null, string? userAgent = null)
        {
            // Request and validate the counter-signature
            byte[]? responseData = null;
            // The body and any nonce are fixed here, before the retry loop, so every attempt sends
            // identical bytes and the response is checked against this one request.
            byte[]? postData = null;
            TimeStampRequest? request = null;

            string? expectedMimeType = null;
            if (format == TimestampFormat.RFC3161)
            {
                TimeStampRequestGenerator requestGenerator = new();
                // Asks the server to include its certificate in the token.
                requestGenerator.SetCertReq(true);

                if (!string.IsNullOrEmpty(requestPolicy))
                {
                    DerObjectIdentifier reqPolicy = new(requestPolicy);
                    requestGenerator.SetReqPolicy(reqPolicy);
                }

                // With algorithm null, GetTimestampAlgorithm throws first, so RFC 3161 requests
                // need "SHA1" or "SHA256". The message imprint is the hash of the signature bytes,
                // not the signature itself.
                request = requestGenerator.Generate(
                    GetTimestampAlgorithm(algorithm!),
                    signature.ToHash(algorithm),
                    new Org.BouncyCastle.Math.BigInteger(
                    System.Security.Cryptography.RandomNumberGenerator.GetBytes(maxNonceLength)));
                expectedMimeType = "application/timestamp-query";
                postData = request.GetEncoded();
            }
            else if (format == TimestampFormat.Sectigo)
            {
                // Builds SEQUENCE { fixed OID, SEQUENCE { data OID, [0] explicit OCTET STRING of
                // the signature } }, then DER-encodes it, base64-encodes it and sends the text as
                // UTF-8.
                Asn1EncodableVector typeBlob = new(
                    PkcsObjectIdentifiers.Data,
                    new DerTaggedObject(true, 0, new DerOctetString(signature)));
                Asn1EncodableVector authenticodeRequest = new(
                    new DerObjectIdentifier("1.3.6.1.4.1.311.3.2.1"),
                    new DerSequence(typeBlob));

                expectedMimeType = "application/octet-stream";
                postData = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(new DerSequence(authenticodeRequest).GetDerEncoded()));
            }
            else
                throw new NotSupportedException("Unsupported timestamp format");

            // Each attempt logs and builds a fresh HttpRequestMessage, since a request message
            // cannot be sent twice.
            Retry.Do(() =>
            {
                Log.Report("Requesting counter-signature from timestamp server", new OrderedDictionary<string, object?>
                {
                    { "url", url },
                    { "algorithm", algorithm },
                    { "digest", signature.ToHash(algorithm).ToHexString() },
                    { "format", format }
                });

                using (HttpRequestMessage requestMessage = new(HttpMethod.Post, url))
                {
                    requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(expectedMimeType));
                    requestMessage.Headers.CacheControl = new CacheControlHeaderValue
                    {
                        NoCache = true,
                        NoStore = true
                    };
                    if (!string.IsNullOrEmpty(userAgent))
                        requestMessage.Headers.Add("User-Agent", userAgent);

                    // Closing the connection after the response keeps the shared client from
                    // reusing this connection.
                    requestMessage.Headers.ConnectionClose = true;
                    requestMessage.Content = new ByteArrayContent(postData!, 0, postData!.Length);
                    requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(expectedMimeType);

                    using (HttpResponseMessage response = httpClient.Send(requestMessage))
                    {
                        // responseData is set only after the status check in
                        // EnsureSuccessStatusCodeEx; a later successful attempt overwrites an
                        // earlier value.
                        response.EnsureSuccessStatusCodeEx();
                        using (Stream outputStream = response.Content.ReadAsStream())
                            responseData = outputStream.ToArray();
                    }
                }
            }, retryDelay);

            // The Sectigo format answers with base64 text, decoded straight into CMS signed data
            // without a request check.
            if (format == TimestampFormat.Sectigo)
                return new CmsSignedData(Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(responseData!)));

            TimeStampResponse timeStampResponse = new(responseData!);
            // Throws if the response does not correspond to the request, for example a different
            // nonce or message imprint.
            timeStampResponse.Validate(request!);
            // A failure code is only logged here; the method then reads the token from the
            // response regardless.
            PkiFailureInfo? failure = timeStampResponse.GetFailInfo();

            if ((failure != null) && (failure.IntValue != 0))
                Log.Report(LogMessageType.Error, "Timestamp request error", new OrderedDictionary<string, object?>
                {
                    { "error", failure },
                    { "status", timeStampResponse.Status.ToString() }
                });

            // Extract the SignedData token, which forms the actual counter-signature
            return timeStampResponse!.TimeStampToken!.ToCmsSignedData();
        }
    }
}
