/*
 * Converts between stage strings of the form "account" or "account/feature" and the endpoint and
 * scope each stage uses. Parse validates and lowercases the stage, defaults the feature to "main",
 * and turns a "legacy" feature into "main" with the legacy endpoint. FromAudience works in
 * reverse, mapping an audience URL's host shape and first path segment back to a stage string.
 * Accounts are limited to the ValidAccounts list.
 */
using System;
using System.Linq;

namespace Solid.Common.Auth;

public class AxisStage
{
    private static readonly string[] ValidAccounts = ["qa", "dev", "prod"];

    public string Account { get; }
    public string Feature { get; }
    public string Endpoint { get; }
    public string Scope { get; }
    public bool   Legacy { get; }

    private AxisStage(string account, string feature, string endpoint, string scope, bool legacy)
    {
        Account = account;
        Feature = feature;
        Endpoint = endpoint;
        Scope = scope;
        Legacy = legacy;
    }

    public static AxisStage Parse(string stage)
    {
        // Lowercasing lets the case-sensitive account check match the lowercase list; a null stage
        // stays null and is rejected just below.
        stage = stage?.ToLowerInvariant();

        // account{/feature}
        if (string.IsNullOrWhiteSpace(stage) || !stage.All(c => char.IsLetterOrDigit(c) || "/_-".Contains(c)) || stage.Count(c => c == '/') > 1)
            throw new ArgumentException("Invalid stage");

        // With at most one slash this yields one or two parts; "qa/" gives an empty feature, which
        // falls back to "main".
        var split = stage.Split('/', 2);
        var account = split[0];
        if (!IsValidAccount(account))
            throw new ArgumentException($"Invalid stage ({account})");

        var feature = split.Length > 1 && !string.IsNullOrWhiteSpace(split[1]) ? split[1] : "main";
        var legacy = feature.Equals("legacy", StringComparison.OrdinalIgnoreCase);
        feature = legacy ? "main" : feature;

        // E.g. "qa/search" gives feature "search", the EndpointForAccount URL for qa and scope
        // "axis/search"; "dev/legacy" gives feature "main", the LegacyEndpoint URL, scope
        // "axis/dev" and Legacy true.
        return new AxisStage(account, feature, legacy ? LegacyEndpoint(account) : EndpointForAccount(account), ScopeFromFeature(account, feature), legacy);
    }

    public static string FromAudience(string audience) // e.g. https://axis-qa.ixtator.com/
    {
        try
        {
            var uri = new Uri(audience);
            var split = uri.Host.Split('.');

            string? account = null;
            bool legacy = false;

            // Three host shapes are recognized: the bare prod host, the "axis-{account}" subdomain
            // form (both legacy), and the "axis" host under a hyphenated "-{account}" domain.
            if (uri.Host.Equals("axis.ixtator.com", StringComparison.OrdinalIgnoreCase))
            {
                account = "prod";
                legacy = true;
            }
            else if (split.Length >= 3 && split[0].StartsWith("axis-", StringComparison.OrdinalIgnoreCase) && split[1].Equals("ixtator", StringComparison.OrdinalIgnoreCase))
            {
                account = split[0][5..].ToLowerInvariant();
                legacy = true;
            }
            else if (split.Length >= 3 && split[0].Equals("axis", StringComparison.OrdinalIgnoreCase) && split[1].StartsWith("ixtator-", StringComparison.OrdinalIgnoreCase))
            {
                account = split[1]["ixtator-".Length..].ToLowerInvariant();
            }

            // Unrecognized or missing accounts yield "prod" rather than an error.
            if (!IsValidAccount(account))
                return "prod";
            
            if (legacy)
                return $"{account}/legacy";
            
            // The feature is the first path segment, e.g. path "/search/x" on a qa host gives
            // "qa/search"; "main", an empty path or invalid characters give just the account.
            var path = uri.AbsolutePath.Trim('/').Split(['/'], 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var feature = path.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(feature) || feature.Equals("main", StringComparison.OrdinalIgnoreCase))
                return account!;

            feature = feature.ToLowerInvariant();
            return IsValidFeature(feature) ? $"{account}/{feature}" : account!;
        }
        catch
        {
            // Any failure, including a null or unparsable audience, is rethrown as
            // ArgumentException and the original exception is dropped.
            throw new ArgumentException($"Invalid audience ({audience})");
        }
    }

    private static bool IsValidAccount(string account) => ValidAccounts.Contains(account);

    private static bool IsValidFeature(string feature) => !string.IsNullOrWhiteSpace(feature) && feature.All(c => char.IsLetterOrDigit(c) || "_-".Contains(c));

    private static string EndpointForAccount(string account) => account == "prod" ? "https://axis.ixtator.com/" : $"https://axis.ixtator-{account}.com/";
    private static string LegacyEndpoint(string account) => account == "prod" ? "https://axis.ixtator.com/" : $"https://axis-{account}.ixtator.com/";

    /// <summary>
    /// "main" and "legacy" scope by account; any other feature scopes by the feature name alone,
    /// with no account.
    /// </summary>
    private static string ScopeFromFeature(string account, string feature) => feature is "main" or "legacy" ? $"axis/{account}" : $"axis/{feature}";
}
