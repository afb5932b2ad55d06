/*
 * Turns non-success HTTP responses into a typed exception carrying the request URI, numeric status
 * code and response body. The response headers are included only when the static Debug switch is
 * on. EnsureSuccessStatusCodeExAsync does the checking and reading, and the synchronous variant
 * blocks on it. Callers can list error status codes that should be accepted instead of thrown.
 */
namespace Solid.Common.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    public class HttpResponseFailureException : Exception {
        public Uri Location { get; private set; }
        public IDictionary<string, object> Headers { get; private set; }
        public string Body { get; private set; }
        public int StatusCode { get; private set; }

        /// <summary>
        /// The message reads "HTTP 404" followed by the request URI; headers is null unless Debug
        /// was set.
        /// </summary>
        public HttpResponseFailureException(Uri location, HttpStatusCode statusCode, IDictionary<string, object> headers, string body)
            : base($"HTTP {(int)statusCode} {location}") {
            Location = location;
            StatusCode = (int)statusCode;
            Headers = headers;
            Body = body;
        }
    }

    public static class HttpResponseMessageExtensions {
        public static bool Debug { get; set; }
        public static IDictionary<string, object> ToDictionary(this HttpHeaders headers) {
            IDictionary<string, object> dictionary = new OrderedDictionary<string, object>();

            foreach (var header in headers) {
                // Each key holds the header's value sequence, so a header repeated in the response
                // keeps all of its values under one entry.
                dictionary.Add(header.Key, header.Value);
            }

            return dictionary;
        }
        public static async Task EnsureSuccessStatusCodeExAsync(this HttpResponseMessage response, HttpStatusCode[] validErrorCodes = null) {
            if (response.IsSuccessStatusCode) {
                return;
            }

            // Listed codes, e.g. NotFound, return normally so the caller can inspect the response
            // itself.
            if (validErrorCodes != null && validErrorCodes.Contains(response.StatusCode)) {
                return;
            }

            // The body is read only after both checks fail, so successful responses leave their
            // content unread.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            throw new HttpResponseFailureException(response.RequestMessage.RequestUri, response.StatusCode, Debug ? ToDictionary(response.Headers) : null, content);
        }
        public static void EnsureSuccessStatusCodeEx(this HttpResponseMessage response, HttpStatusCode[] validErrorCodes = null) {
            // Blocks the calling thread; GetAwaiter().GetResult() rethrows
            // HttpResponseFailureException directly rather than wrapped in an AggregateException.
            EnsureSuccessStatusCodeExAsync(response, validErrorCodes).GetAwaiter().GetResult();
        }
    }
}
