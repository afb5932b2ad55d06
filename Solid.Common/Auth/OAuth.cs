using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.Uris;

namespace Solid.Common.Auth;

/// <summary>
/// OpenID configuration, JWKS and token requests against an OAuth 2.0 authorization server.
/// </summary>
public static class OAuth
{
    public enum GrantType
    {
        ClientCredentials,
        Prompt,
    }

    public class OpenIdConfig
    {
        [JsonProperty("issuer")] public string Issuer { get; set; }
        [JsonProperty("jwks_uri")] public string JwksUri { get; set; }
        [JsonProperty("token_endpoint")] public string TokenEndpoint { get; set; }
        [JsonProperty("device_authorization_endpoint")] public string DeviceAuthorizationEndpoint { get; set; }
    }

    public class TokenResponse
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
    }

    class DeviceCodeResponse
    {
        [JsonProperty("device_code")] public string DeviceCode { get; set; }
        [JsonProperty("user_code")] public string UserCode { get; set; }
        [JsonProperty("verification_uri")] public string VerificationUri { get; set; }
        [JsonProperty("verification_uri_complete")] public string VerificationUriComplete { get; set; }
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        [JsonProperty("interval")] public int Interval { get; set; } = 5;
    }

    /// <summary>
    /// One cache serves every server. Keys are prefixed by kind and URL, and entries expire 10
    /// minutes after they are created.
    /// </summary>
    private static readonly MemoryCache cache = new(new MemoryCacheOptions());

    private static readonly HttpClient httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(UriHTTP.Timeout)
    };

    /// <summary>
    /// Blocks on the async call and retries with RetryDelay. ConfigureAwait(false) keeps the
    /// blocking wait from deadlocking on a synchronization context.
    /// </summary>
    private static string Get(string url)
    {
        return Retry.DoAsync(async () =>
        {
            using var response = await httpClient.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCodeEx();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }, AppConstants.RetryDelay).GetAwaiter().GetResult();
    }

    public static OpenIdConfig GetOpenIdConfigOrCached(string url)
    {
        // A failed fetch throws and stores nothing, so the next call tries again. Concurrent
        // misses may each fetch.
        return cache.GetOrCreate($"OpenIdConfig:{url}", entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10);
            return JsonConvert.DeserializeObject<OpenIdConfig>(Get(url));
        });
    }

    public static JObject GetJWKSOrCached(OpenIdConfig config)
    {
        return cache.GetOrCreate($"JWKS:{config.JwksUri}", entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10);
            return JObject.Parse(Get(config.JwksUri));
        });
    }

    /// <summary>
    /// Not retried. The caller owns and must dispose the response.
    /// </summary>
    private static HttpResponseMessage Post(string url, Dictionary<string, string> form)
    {
        using var content = new FormUrlEncodedContent(form);
        return httpClient.PostAsync(url, content).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Logs in with client credentials, or for a prompt with the device authorization grant (RFC 8628): the user opens the
    /// verification URL that is reported as Input, and the token endpoint is polled until the login is approved.
    /// </summary>
    public static TokenResponse Login(OpenIdConfig config, GrantType grant, string scope, string clientId, string clientSecret, string audience)
    {
        if (grant == GrantType.ClientCredentials)
        {
            using var response = Post(config.TokenEndpoint, new Dictionary<string, string>
            {
                { "grant_type", "client_credentials" },
                { "client_id", clientId },
                { "client_secret", clientSecret },
                { "audience", audience },
                { "scope", scope },
            });
            response.EnsureSuccessStatusCodeEx();
            return JsonConvert.DeserializeObject<TokenResponse>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        DeviceCodeResponse device;
        using (var response = Post(config.DeviceAuthorizationEndpoint, new Dictionary<string, string>
        {
            { "client_id", clientId },
            { "scope", scope },
            { "audience", audience },
        }))
        {
            response.EnsureSuccessStatusCodeEx();
            device = JsonConvert.DeserializeObject<DeviceCodeResponse>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        // The complete URI is preferred because it already carries the user code.
        Log.Report(LogMessageType.Input, "Open the verification URL to log in", new OrderedDictionary<string, object>
        {
            { "verificationUri", device.VerificationUriComplete ?? device.VerificationUri },
            { "userCode", device.UserCode }
        });

        // The interval is at least 1 second and defaults to 5 when the server omits it. A missing
        // or zero expiry waits 600 seconds.
        var interval = Math.Max(device.Interval, 1);
        var deadline = DateTime.UtcNow.AddSeconds(device.ExpiresIn > 0 ? device.ExpiresIn : 600);
        while (DateTime.UtcNow < deadline)
        {
            using var response = Post(config.TokenEndpoint, new Dictionary<string, string>
            {
                { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" },
                { "device_code", device.DeviceCode },
                { "client_id", clientId },
            });
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<TokenResponse>(body);

            // A body that isn't JSON throws here.
            var error = JObject.Parse(body)["error"]?.ToString();
            // slow_down adds 5 seconds to every later poll, and authorization_pending just polls
            // again. Any other error throws.
            if (error == "slow_down")
                interval += 5;
            else if (error != "authorization_pending")
                response.EnsureSuccessStatusCodeEx();

            // Blocks the calling thread between polls.
            Thread.Sleep(TimeSpan.FromSeconds(interval));
        }

        throw new TimeoutException("Login was not approved in time");
    }
}
