/*
 * Obtains an OAuth access token for a tenant with the client-credentials grant and maps the JSON
 * reply onto this class. Generate first calls GetTokenEndpointUrl, which fetches the tenant's
 * OpenID discovery document and reads its token_endpoint. It then posts the client id, secret and
 * scope to that endpoint. Both requests are sent synchronously on a new HttpClient whose timeout
 * is UriHTTP.Timeout seconds, and both responses go through EnsureSuccessStatusCodeEx before their
 * bodies are parsed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.Uris;
using System.Collections.Generic;
using System.Net.Http;

namespace Solid.Common
{

    public class AzureToken
    {
        [JsonProperty("access_token")]
        public string Token;

        [JsonProperty("token_type")]
        public string TokenType;

        [JsonProperty("refresh_token")]
        public string RefreshToken;

        /// <summary>
        /// Lifetime of the token as given in the reply; a field absent from the JSON keeps its
        /// default, so 0 here means the reply carried no value.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn;

        [JsonProperty("created_at")]
        public long CreatedAt;

        private static string loginEndpointUrl = "https://login.microsoftonline.com";

        private static string GetTokenEndpointUrl(string tenantId)
        {
            Log.Report("Requesting token endpoint for signing service", new OrderedDictionary<string, object>() { { "loginEndpoint", loginEndpointUrl } });

            using (var request = new HttpRequestMessage(HttpMethod.Get, $"{loginEndpointUrl}/{tenantId}/v2.0/.well-known/openid-configuration"))
            {
                var client = new HttpClient() { Timeout = System.TimeSpan.FromSeconds(UriHTTP.Timeout) };
                using (var response = client.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseString = response.Content.ReadAsStringAsync();
                    // Blocks until the body is read, so the method stays synchronous.
                    responseString.Wait();
                    var jsonBody = JObject.Parse(responseString.Result);
                    // Returns null rather than throwing when the discovery document has no
                    // token_endpoint entry.
                    return jsonBody["token_endpoint"]?.ToString();
                }
            }
        }

        public static AzureToken Generate(string tenantId, string clientId, string clientSecret, string resource)
        {
            var tokenEndpointUrl = GetTokenEndpointUrl(tenantId);

            Log.Report("Requesting access token for signing service", new OrderedDictionary<string, object>() { { "tokenEndpointUrl", tokenEndpointUrl } });

            using (var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpointUrl))
            {
                // The scope is the resource passed through EnsureEnding('/') with .default
                // appended; resource must not be null.
                request.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("client_id", clientId),
                    new KeyValuePair<string, string>("client_secret", clientSecret),
                    new KeyValuePair<string, string>("scope", $"{resource.EnsureEnding('/')}.default"),
                } );

                var client = new HttpClient() { Timeout = System.TimeSpan.FromSeconds(UriHTTP.Timeout) };
                using (var response = client.Send(request))
                {
                    response.EnsureSuccessStatusCodeEx();
                    var responseString = response.Content.ReadAsStringAsync();
                    responseString.Wait();
                    return JObject.Parse(responseString.Result).ToObject<AzureToken>();
                }

            }
        }
    }
}
