/*
 * Gets an Axis access token from the command line and reports it when the program stops. Main
 * installs LoginPopulateAccessToken as the token source and registers option sets whose callbacks
 * write the static fields that the login method reads. Login looks up the organization either by
 * slug or by client id, then signs in through OAuth with the user's scope plus the stage's scope.
 * If that sign-in fails, DefaultPopulateAccessToken is tried, and the cached flag records that
 * this fallback was used.
 */
using Mono.Options;
using Solid.Common;
using Solid.Common.Auth;
using static Solid.Common.Auth.OAuth;
using Solid.Common.Axis;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using static Solid.Common.Auth.OAuth.GrantType;

namespace Solid.Login.ConsoleApp;

class Program : ConsoleProgram
{
    static string stage = "prod";
    static string clientId = string.Empty, clientSecret = string.Empty;
    static string scope = string.Empty;
    static string slug = string.Empty;
    /// <summary>
    /// Prompt is the default grant, so without a grant option the organization lookup goes by slug.
    /// </summary>
    static GrantType grant = Prompt;
    static bool cached = false;

    static AxisAccessToken LoginPopulateAccessToken()
    {
        // Client credentials need both values before the lookup, because the lookup for this grant
        // is keyed on clientId.
        if (grant == GrantType.ClientCredentials)
        {
            if(string.IsNullOrWhiteSpace(clientId))
            {
                throw new ArgumentException("ClientId missing");
            }

            if (string.IsNullOrWhiteSpace(clientSecret))
            {
                throw new ArgumentException("ClientSecret missing");
            }
        }

        // Joins the user scope and the stage scope with one space: "read write" plus stage scope
        // "x" gives "read write x", and an empty user scope gives just "x".
        if (!string.IsNullOrWhiteSpace(scope))
        {
            scope += " ";
        }
        var axisStage = AxisStage.Parse(stage);
        scope += axisStage.Scope;
        var axisEndpoint = axisStage.Endpoint;
        // Prompt looks the organization up by the "slug" key and every other grant by "clientId";
        // the async lookup is waited on synchronously.
        var axisOrgLookupResponse =
            (grant == GrantType.Prompt ? 
                AxisClient.OrgLookupOrCachedAsync(axisEndpoint, "slug", slug) :
                AxisClient.OrgLookupOrCachedAsync(axisEndpoint, "clientId", clientId)).
            GetAwaiter().
            GetResult();
        // In prompt mode the lookup's LoginId replaces any client id given on the command line.
        if (grant == GrantType.Prompt)
        {
            clientId = axisOrgLookupResponse.LoginId;
        }

        // Catches a lookup that returned no LoginId, or a grant other than client credentials that
        // has no client id.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentException("ClientId missing");
        }

        try
        {
            var axisAuthorizationResponse =
                OAuth.Login(
                    OAuth.GetOpenIdConfigOrCached(axisOrgLookupResponse.WellKnown),
                    grant,
                    scope,
                    clientId,
                    clientSecret,
                    axisEndpoint);
            var axisAccessToken = new AxisAccessToken(axisAuthorizationResponse.AccessToken);
            axisAccessToken.Authenticate();
            return axisAccessToken;
        }
        catch (Exception ex)
        {
            // A failure of the fallback itself is swallowed, and the original login exception is
            // rethrown with its stack trace. Only a successful fallback logs that error and marks
            // the token as cached.
            var satisfied = false;
            AxisAccessToken? axisAccessToken = null;
            try
            {
                axisAccessToken = DefaultPopulateAccessToken();
                satisfied = true;
            }
            catch
            {
            }

            if (!satisfied)
            {
                throw;
            }

            Log.Report(LogMessageType.Error, ex);
            Log.Report(LogMessageType.Error, "Using cached credentials");
            cached = true;
            return axisAccessToken!;
        }
    }

    static string StageFromAudience(string audience)
       => AxisStage.FromAudience(audience);

    static void Main()
    {
        PopulateAccessToken = LoginPopulateAccessToken;
        Run(
            (startInfo) =>
            {
                var axisOptionSet = new OptionSet
                {
                    { "audience=", "ixtator audience (deprecated)", v => stage = StageFromAudience(v), true },
                    { "grant=", "type of login (clientCredentials, prompt)", v => grant = v.FromNameString<GrantType>(true)},
                    { "scope=", "oauth scope (optional)", v => scope = string.Join(" ", v.Split(',').Select(p => p.Trim())), true },
                    { "stage=", "ixtator stage (optional)", v => stage = v.ToLowerInvariant(), true },
                };
                var oauthSet = new OptionSet
                {
                    { "client_id=", "unique id used to identify oauth client", v => clientId = v },
                    { "client_secret=", "secret known only to your application and the authorization server", v => clientSecret = v },
                };
                var promptOptionSet = new OptionSet
                {
                    { "org=", "organization slug used for login (optional)", v => slug = v },
                };
                AddOptionSet(axisOptionSet);
                // Each flag uses the value grant has at the moment these sets are added.
                AddOptionSet("client credentials", (grant == GrantType.ClientCredentials), oauthSet);
                AddOptionSet("prompt", (grant == GrantType.Prompt), promptOptionSet);
                AddDefaultOptionSets();
                // A non-empty secret is masked, while an empty one is shown as it is.
                startInfo.Merge(new OrderedDictionary<string, object>
                {
                    { "Grant", grant.ToString() },
                    { "ClientId", clientId },
                    { "ClientSecret", string.IsNullOrEmpty(clientSecret) ? clientSecret : "********" },
                    { "Scope", scope },
                    { "Stage", stage }
                }, true);
            },
            (stopInfo) =>
            {
                // Reports the token and whether it came from the cached fallback, then returns 0.
                stopInfo["accessToken"] = AccessToken.ToString();
                stopInfo["cached"] = cached;
                return 0;
            });
    }
}
