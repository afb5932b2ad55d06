using Xunit;

namespace Solid.Tests;

/// <summary>The access-token check every program runs, and the login console (003) against the sign-in stand-in.</summary>
public class AuthTests
{
    const string Login = "Solid.Login.ConsoleApp";

    static string StopToken(string output)
    {
        // Takes the last AccessToken line, so an earlier matching line cannot win. Splitting with
        // a limit of 2 keeps any colon inside the token, and Last throws when there is no such
        // line.
        var line = output.Split('\n').Last(l => l.TrimStart().StartsWith("AccessToken:"));
        return line.Split(':', 2)[1].Trim();
    }

    [Fact]
    public void ClientCredentialsLoginPrintsAToken()
    {
        // With an empty token there are no prior credentials, so Cached: False shows that the
        // printed token was newly issued.
        var result = StandIns.Run(Login, ["--grant=clientCredentials", "--client_id=ci", "--client_secret=stub-secret", "--stage=dev", "--scope=execute:signer-console"], token: "");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Cached: False", result.Output);
        // the new token passes another program's check
        var check = StandIns.Run("Solid.JWKS.ConsoleApp", ["--source=missing.pem", "--target=x.jwks.json"], token: StopToken(result.Output));
        // The checking program reports the token's subject, here the client id followed by
        // @clients.
        Assert.Contains("Sub: ci@clients", check.Output);
    }

    [Fact]
    public void PromptLoginPrintsATokenAfterTheDeviceLogin()
    {
        var result = StandIns.Run(Login, ["--grant=prompt", "--stage=dev"], token: "");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Input - Open the verification URL", result.Output);
        // A JWT begins with eyJ, the base64url form of the opening brace and quote of its JSON
        // header.
        Assert.StartsWith("eyJ", StopToken(result.Output));
    }

    [Fact]
    public void FailedLoginFallsBackToTheCachedTokenOrFails()
    {
        string[] args = ["--grant=clientCredentials", "--client_id=ci", "--client_secret=wrong", "--stage=dev"];
        // The first run leaves the token at StandIns.Run's default and succeeds through the cache
        // despite the wrong secret. The second run passes an empty token, so the sign-in error
        // surfaces with exit code 2.
        var cached = StandIns.Run(Login, args);
        Assert.Equal(0, cached.ExitCode);
        Assert.Contains("Using cached credentials", cached.Output);
        Assert.Contains("Cached: True", cached.Output);

        var failed = StandIns.Run(Login, args, token: "");
        Assert.Equal(2, failed.ExitCode);
        Assert.Contains("invalid_client", failed.Output);
    }

    [Theory]
    [InlineData(null, "Token is empty")]
    [InlineData("exp=-60", "Expired credentials")]
    [InlineData("key=other", "Invalid signature")]
    [InlineData("iss=https://other.ixtator-dev.com/", "Invalid issuer")]
    public void ProgramsRefuseBadTokens(string? mint, string error)
    {
        // A null case runs with no token at all. Each other case mints a token with one claim or
        // the signing key changed.
        var token = mint == null ? "" : StandIns.AxisStub.MintToken(mint);
        var result = StandIns.Run("Solid.JWKS.ConsoleApp", ["--source=missing.pem", "--target=x.jwks.json"], token: token);
        Assert.Equal(2, result.ExitCode);
        Assert.Contains(error, result.Output);
        // The missing Start line shows that the program stopped at the token check, before doing
        // any work.
        Assert.DoesNotContain("Start", result.Output);
    }
}
