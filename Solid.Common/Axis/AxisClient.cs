/*
 * Static HTTP client for the service endpoint carried by the shared access token. Authorized calls
 * go through RequestAsync, which refreshes the token when it is near expiry, adds the bearer
 * header and optional impersonation headers, sends on one shared HttpClient and throws on a
 * failure status. Entitlement calls take two steps: EntitlementPublishAsync asks the service for a
 * URL for a method and storage location, then a second request with that method goes to the
 * returned URL. Org lookup skips authorization, is retried, and is cached for 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Auth;
using Solid.Common.Extensions;
using Solid.Common.Json;
using Solid.Common.Uris;
using Microsoft.Extensions.Caching.Memory;

namespace Solid.Common.Axis
{
    public static class AxisClient
    {
        /// <summary>
        /// Re-read from ConsoleProgram on every access, so a refresh performed in RequestAsync is
        /// picked up by the headers added right after it.
        /// </summary>
        public static AxisAccessToken AccessToken => ConsoleProgram.AccessToken;

        /// <summary>
        /// Holds only org lookup results, keyed by endpoint, lookup name and value.
        /// </summary>
        private static readonly MemoryCache cache = new(new MemoryCacheOptions());

        /// <summary>
        /// One client serves every request; its timeout comes from UriHTTP.Timeout, taken as
        /// seconds.
        /// </summary>
        private static readonly HttpClient httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(UriHTTP.Timeout)
        };

        /// <summary>
        /// Process-wide setting read on every authorized request; an empty string means the user
        /// header is not sent.
        /// </summary>
        public static string ImpersonateUser { get; set; } = string.Empty;

        public static string ImpersonateOid { get; set; } = string.Empty;

        /// <summary>
        /// Each header is removed before it is added, because Add would append a second value if
        /// the same request passed through here again.
        /// </summary>
        private static void AddAuthHeaders(HttpRequestMessage request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken.ToString());

            if (!string.IsNullOrEmpty(ImpersonateOid))
            {
                request.Headers.Remove("X-Velrerix-Org");
                request.Headers.Add("X-Velrerix-Org", ImpersonateOid);
            }
            if (!string.IsNullOrEmpty(ImpersonateUser))
            {
                request.Headers.Remove("X-Velrerix-User");
                request.Headers.Add("X-Velrerix-User", ImpersonateUser);
            }
        }

        /// <summary>
        /// Pass needsAuthorization false only for calls that must work without a token; those skip
        /// both the refresh and the headers. On success the caller owns the returned response and
        /// must dispose it; on a failure status or cancellation it is disposed here before the
        /// exception propagates.
        /// </summary>
        private static async Task<HttpResponseMessage> RequestAsync(HttpRequestMessage request, bool needsAuthorization = true, CancellationToken cancellationToken = default)
        {
            if (needsAuthorization)
            {
                // The expiry check uses AppConstants.ExpirePadding as seconds of lead time, so the
                // token is refreshed before it actually lapses. No refresh is attempted once
                // cancellation has been requested.
                if (!cancellationToken.IsCancellationRequested && AccessToken.IsExpired(AppConstants.ExpirePadding))
                {
                    ConsoleProgram.RefreshAccessToken();
                }
                AddAuthHeaders(request);
            }

            HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            try
            {
                // Cancellation is checked again after the send so that a cancelled call never
                // hands back a response.
                cancellationToken.ThrowIfCancellationRequested();
                response.EnsureSuccessStatusCodeEx();
            }
            catch
            {
                response.Dispose();
                throw;
            }
            return response;
        }

        /// <summary>
        /// Any other scheme throws. The required scheme is replaced by "s3" and everything from
        /// "://" onward is kept, so bucket and key pass through unchanged.
        /// </summary>
        private static string S3Url(Uri location)
        {
            if (location.Scheme != "velrerix+s3")
            {
                throw new InvalidOperationException($"Expected 'velrerix+s3' for '{location}'.");
            }
            return $"s3{location.AbsoluteUri.AsSpan(location.Scheme.Length)}";
        }

        public static async Task<string> EntitlementPublishAsync(string method, Uri location, byte[] contentMD5 = null, CancellationToken cancellationToken = default)
        {
            // Endpoint is joined directly to the path, so it must end with a separator. The method
            // is sent lower-cased, e.g. "PUT" becomes "put".
            string url = $"{AccessToken.Endpoint}entitlement/publish?method={method.ToLowerInvariant()}";
            if (contentMD5 != null)
            {
                // The MD5 is Base64-encoded and then URL-escaped, because Base64 can contain '+',
                // '/' and '='. The service receives it together with the method and storage URL.
                url += $"&md5={Uri.EscapeDataString(Convert.ToBase64String(contentMD5))}";
            }
            url += $"&url={Uri.EscapeDataString(S3Url(location))}";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
            var payload = JsonSerializerEx.DeserializeObjectCamelCase<EntitlementPublishResponse>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

            // A success status with no usable URL is still treated as a failure, reported as
            // JwsException.
            if (payload == null || string.IsNullOrWhiteSpace(payload.Url))
            {
                throw new JwsException("Entitlement publish response missing URL");
            }
            return payload.Url;
        }

        public static async Task<OrgResponse> OrgAsync(CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, AccessToken.Endpoint + "manifest/org");
            using var response = await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
            return JsonSerializerEx.DeserializeObjectCamelCase<OrgResponse>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }

        /// <summary>
        /// The response is returned undisposed, so the caller must dispose it.
        /// </summary>
        public static async Task<HttpResponseMessage> TrackAsync(List<Dictionary<string, object>> data, CancellationToken cancellationToken = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, AccessToken.Endpoint + "track/");

            request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            return await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> EntitlementHeadAsync(Uri location, CancellationToken cancellationToken = default)
        {
            var url = await EntitlementPublishAsync("head", location, null, cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            return await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A positive startPosition sends an open-ended range "bytes=start-" so a download can
        /// resume. Zero or a negative value requests the whole object.
        /// </summary>
        public static async Task<HttpResponseMessage> EntitlementGetAsync(Uri location, long startPosition, CancellationToken cancellationToken = default)
        {
            var url = await EntitlementPublishAsync("get", location, null, cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (startPosition > 0)
            {
                request.Headers.Range = new RangeHeaderValue(startPosition, null);
            }
            return await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// contentMD5 goes both into the publish request and into the Content-MD5 header of the
        /// upload. Type and length headers are set only when supplied.
        /// </summary>
        public static async Task<HttpResponseMessage> EntitlementPutAsync(Uri location, Stream contentStream, byte[] contentMD5 = null, long? contentLength = null, string? contentType = null, CancellationToken cancellationToken = default)
        {
            var url = await EntitlementPublishAsync("put", location, contentMD5, cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Content = new StreamContent(contentStream);
            if (!string.IsNullOrEmpty(contentType))
            {
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }
            if (contentLength != null)
            {
                request.Content.Headers.ContentLength = contentLength.Value;
            }
            if (contentMD5 != null)
            {
                request.Content.Headers.ContentMD5 = contentMD5;
            }
            return await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<HttpResponseMessage> EntitlementDeleteAsync(Uri location, CancellationToken cancellationToken = default)
        {
            var url = await EntitlementPublishAsync("delete", location, null, cancellationToken).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Delete, url);
            return await RequestAsync(request, true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Concurrent or repeated lookups within 30 seconds with the same endpoint, name and value
        /// share one result. The cancellation token inside the factory belongs to whichever caller
        /// created the entry.
        /// </summary>
        public static Task<OrgLookupResponse> OrgLookupOrCachedAsync(string endpoint, string lookupName, string lookupValue, CancellationToken cancellationToken = default)
        {
            return cache.GetOrCreateAsync($"OrgLookup:{endpoint}:{lookupName}:{lookupValue}", async entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(30);
                return await OrgLookupAsync(endpoint, lookupName, lookupValue, cancellationToken);
            });
        }

        /// <summary>
        /// The lookup goes through Retry.DoAsync with AppConstants.RetryDelay. A trailing slash on
        /// endpoint is trimmed, so either form works. Only lookupValue is URL-escaped; lookupName
        /// is placed in the query as given.
        /// </summary>
        public static async Task<OrgLookupResponse> OrgLookupAsync(string endpoint, string lookupName, string lookupValue, CancellationToken cancellationToken = default)
        {
            return await Retry.DoAsync(async () =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{endpoint.TrimEnd('/')}/orglookup/?{lookupName}={Uri.EscapeDataString(lookupValue)}");
                // not authorized we are bootstrapping the endpoint discovery
                using var response = await RequestAsync(request, false, cancellationToken).ConfigureAwait(false);
                return JsonSerializerEx.DeserializeObjectCamelCase<OrgLookupResponse>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            }, AppConstants.RetryDelay, cancellationToken);
        }
    }

    /// <summary>
    /// Body of the publish call: the URL to which the real request is sent.
    /// </summary>
    public class EntitlementPublishResponse
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Deserialized with camel-case naming by JsonSerializerEx, so the fields match camel-cased
    /// JSON keys.
    /// </summary>
    public class OrgResponse
    {
        public OrgAnalytics Analytics;
        public string DisplayName;
        public OrgDownloads Downloads;
        public OrgEntitlement Entitlement;
        public List<string> Features;
        public bool Fga;
        public bool Newbie;
        public List<string> GroupLinkFields;
        public string Id;
        public OrgMetricsObject Metrics;
        public string Name;
        public List<string> Permissions;
        public List<string> Roles;
        public SubscriptionObject Subscription;
    }

    public class OrgAnalytics
    {
        public string ApiKey;
    }

    public class OrgDownloads
    {
        public List<string> Components;
        public List<string> Platforms;
    }

    public class OrgEntitlement
    {
        /// <summary>
        /// Pattern and Replacement are carried as the service returns them; nothing in this client
        /// applies them.
        /// </summary>
        public string Pattern;
        public string Replacement;
    }

    /// <summary>
    /// The counters are short, so they hold values only up to 32767.
    /// </summary>
    public class OrgMetricsObject
    {
        public string Name;
        public long ModifiedTime;
        public short UsersActive;
        public short ReleasesCreated;
    }

    public class SubscriptionObject
    {
        public string Name;
        public string Id;
        public bool EnterpriseSSO;
        public bool SocialSSO;
        public bool Fga;
        public short UserLimit;
        public short ProductLimit;
        public short EnvironmentLimit;
        public short TeamLimit;
        public short MachineLimit;
    }

    /// <summary>
    /// Result of the unauthenticated org lookup; it is cached for 30 seconds by
    /// OrgLookupOrCachedAsync.
    /// </summary>
    public class OrgLookupResponse
    {
        public string OrgId;
        public string Slug;
        public string LoginId;
        public string WellKnown;
    }
}
