/*
 * Adds organization and endpoint lookups plus full authentication to an access token, reading
 * claims from the base class's Payload. Org and Endpoint are computed once, on first access, from
 * payload claims. Authenticate chains the steps: look up the org record through Axis.AxisClient
 * (keyed by client id or by Org, at Endpoint), fetch the OpenID configuration and key set via
 * OAuth, compare issuers, decode the token against the keys, then check the issued-at and expiry
 * times. Each validation failure is raised as JwsException.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;

namespace Solid.Common.Auth;

public class AxisAccessToken : AccessToken
{
    private readonly Lazy<string> orgLazy;
    private readonly Lazy<string> endpointLazy;

    public string Endpoint => endpointLazy.Value;
    
    public AxisAccessToken(string token) : base(token)
    {
        // Lazy<T> created from a factory caches a thrown exception, so a missing organization
        // fails the same way on every later read of Org.
        orgLazy = new Lazy<string>(GetOrg);
        endpointLazy = new Lazy<string>(() => GetEndpoint());
    }

    public string Org => orgLazy.Value;

    private string GetOrg()
    {
        Exists();
        string result = string.Empty;
        
        // Claims are tried in order: org_id, then org, then the namespaced oid claim; the first
        // non-empty one wins.
        if (string.IsNullOrEmpty(result)) result = Payload.GetValue("org_id")?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(result)) result = Payload.GetValue("org")?.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(result)) result = Payload.GetValue("https://ixtator.com/oid")?.ToString() ?? string.Empty;
        
        if (string.IsNullOrEmpty(result))
        {
            // Falls back to a space-separated scope list, e.g. "read oid:abc" yields "abc"; only
            // the text between the first and second colon is kept.
            var scopes = Payload.GetValue("scope")?.ToString()?.Split(' ') ?? [];
            foreach (var scope in scopes)
            {
                if (!scope.StartsWith("oid:", StringComparison.OrdinalIgnoreCase)) continue;

                result = scope.Split(':')[1];
                break;
            }
        }
        
        if (string.IsNullOrEmpty(result)) throw new JwsException("Missing organization");
        
        return result;
    }

    private Axis.OrgLookupResponse OrgLookupFromToken()
    {
        // The flag is set only when the claim parses as the boolean true; any other value or
        // absence leaves it false.
        bool isClientCredentials = bool.TryParse(Payload["https://ixtator.com/client_credentials"]?.ToString(), out var parsed) && parsed;
        string clientId = string.Empty;

        if (isClientCredentials)
        {
            clientId = (Payload["client_id"]?.ToString() ?? Payload["sub"]?.ToString())!;
        }
        else if ("https://ixtator.auth0.com/".Equals(Payload["iss"]?.ToString(), StringComparison.OrdinalIgnoreCase)
              && (Payload["sub"]?.ToString().EndsWith("@clients", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            isClientCredentials = true;
            clientId = Payload["sub"]?.ToString()[..^"@clients".Length];
        }

        if (isClientCredentials && string.IsNullOrWhiteSpace(clientId))
            throw new JwsException("Missing clientId for client credentials token");

        // Without a client id the lookup is keyed by Org, which throws if no organization claim
        // exists; both branches block synchronously on the async lookup.
        return string.IsNullOrWhiteSpace(clientId) 
            ? Axis.AxisClient.OrgLookupOrCachedAsync(Endpoint, "orgId", Org).GetAwaiter().GetResult()
            : Axis.AxisClient.OrgLookupOrCachedAsync(Endpoint, "clientId", clientId).GetAwaiter().GetResult();
    }
    
    public void Authenticate()
    {
        Exists();
        
        var wellKnown = OAuth.GetOpenIdConfigOrCached(OrgLookupFromToken().WellKnown);
        var jsonIssuer = Payload["iss"].ToString();
        // The issuer must match the discovery document exactly, including case and trailing slash.
        if (string.Compare(wellKnown.Issuer, jsonIssuer, StringComparison.Ordinal) != 0)
            throw new JwsException($"Invalid issuer ({jsonIssuer})");
        
        var jsonJwks = OAuth.GetJWKSOrCached(wellKnown);
        Jws.DecodeX509(token, true, jsonJwks);

        // Allows up to 300 seconds of clock skew: with now at 1000, iat 1299 passes and 1300
        // fails.
        if (Payload["iat"].Value<long>() >= DateTime.UtcNow.ToUnixTime() + 300)
            throw new JwsException("Issued credentials not yet valid");

        // An exp equal to the current second already counts as expired.
        if (Payload["exp"].Value<long>() <= DateTime.UtcNow.ToUnixTime())
            throw new JwsException("Expired credentials");
    }

    private static readonly string[] TrustedDomains = ["ixtator.com", "ixtator-qa.com", "ixtator-dev.com"];

    private static bool IsTrustedHost(string host)
    {
        // Prefixing a dot makes both the bare domain and its subdomains match, while a host that
        // merely ends with the same letters without a dot boundary does not.
        var dottedHost = "." + host;
        return TrustedDomains.Any(domain => dottedHost.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    private string GetEndpoint()
    {
        Exists();

        var endpointToken = Payload["https://ixtator.com/aud"]
            ?? throw new JwsException("Missing https://ixtator.com/aud");

        // The claim must be a string forming an absolute https URL on port 443 with no user info
        // and a host under a listed domain.
        if (endpointToken.Type != JTokenType.String
            || !Uri.TryCreate(endpointToken.Value<string>(), UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps
            || endpoint.Port != 443
            || endpoint.UserInfo.Length != 0
            || !IsTrustedHost(endpoint.Host))
        {
            throw new JwsException("Invalid https://ixtator.com/aud");
        }

        return endpoint.AbsoluteUri;
    }
}
