/*
 * Runs the Solid.Signer console as a separate process through StandIns.Run and checks what it
 * writes. JSON becomes a compact JWS whose kid matches a JWKS made by the JWKS console. A PE file
 * gets an Authenticode timestamp and a V3 DataStore block, and a copy of /bin/echo gets a
 * .datastore section and still runs. A DMG made by the DMG console gets a timestamp token. Signing
 * uses either the PKCS #12 identity or a CurrentUser store under a temporary HOME, and the error
 * test checks the messages and exit codes for an unknown format, a wrong password and a missing
 * identity.
 */
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Solid.Common;
using Xunit;

namespace Solid.Tests;

/// <summary>The signer console (008, issue 18): each job run from the program with the test PKI and the timestamp stand-in.</summary>
public class SignerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temporary folder. It
    /// is passed as the working directory, which is why the relative --source and --target names
    /// resolve inside it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("signer").FullName;

    static string Pki(string name) => SigningStandIns.Pki(name);

    /// <summary>
    /// PKCS #12 identity arguments for the jobs that sign with a key; they are appended after the
    /// job arguments with Concat.
    /// </summary>
    public static readonly string[] Identity = { "--pkcs12=" + SigningStandIns.Pki("codesign.pfx"), "--password=" + SigningStandIns.Password };

    /// <summary>
    /// A null token means Run uses the Axis server's current token; the optional environment is
    /// applied after the Axis variables, so it can override them.
    /// </summary>
    public static StandIns.Result Signer(string workDir, string[] args, string? token = null, IDictionary<string, string>? env = null)
        => StandIns.Run("Solid.Signer.ConsoleApp", args, token: token, workDir: workDir, env: env);

    /// <summary>
    /// Lets an argument list be written inline and then followed by .Concat(Identity).ToArray().
    /// </summary>
    public static string[] Args(params string[] args) => args;

    /// <summary>A JWKS made by the JWKS console from the code-signing certificate.</summary>
    public static JObject MakeJwks(string dir, string certificate)
    {
        // The JWKS console writes keys.jwks.json into dir, which is then read back and parsed.
        var made = StandIns.Run("Solid.JWKS.ConsoleApp", new[] { "--source=" + certificate, "--target=keys.jwks.json" }, workDir: dir);
        // Passing the output as the message shows the console's log whenever the exit code is not
        // zero.
        Assert.True(made.ExitCode == 0, made.Output);
        return JObject.Parse(File.ReadAllText(Path.Combine(dir, "keys.jwks.json")));
    }

    [Fact]
    public void JsonIsSignedAsACompactJwsWithTheKidFromTheJwks()
    {
        var jwks = MakeJwks(dir, Pki("codesign.pem"));
        File.WriteAllText(Path.Combine(dir, "release.json"), "{\"version\": \"1.2.3\"}");

        // the program's own check asks for --timestamp with .json (it is not used for JSON)
        var result = Signer(dir, Args("--source=release.json", "--target=release.jws", "--jwks=keys.jwks.json", "--timestamp=" + SigningStandIns.TsaUrl).Concat(Identity).ToArray());
        Assert.True(result.ExitCode == 0, result.Output);

        var token = File.ReadAllText(Path.Combine(dir, "release.jws"));
        // A compact JWS is three base64url parts joined by dots; the first is the protected
        // header, decoded here to read its kid.
        var header = JObject.Parse(System.Text.Encoding.UTF8.GetString(Jws.Base64UrlDecode(token.Split('.')[0])));
        Assert.Equal(jwks["kid"]!.ToString(), header["kid"]!.ToString());
        // The payload decoded with the JWKS must still carry the version that was written before
        // signing.
        Assert.Equal("1.2.3", Jws.DecodeX509(token, true, jwks)["version"]!.ToString());
    }

    [Fact]
    public void PeIsSignedWithATimestampAndADataStore()
    {
        // A runtime assembly serves as a real PE input; it is copied under an .exe name into the
        // work folder.
        File.Copy(PeTests.RuntimeFile("System.Console.dll"), Path.Combine(dir, "app.exe"));

        var result = Signer(dir, Args("--source=app.exe", "--target=signed.exe", "--timestamp=" + SigningStandIns.TsaUrl, "--datastore").Concat(Identity).ToArray());
        Assert.True(result.ExitCode == 0, result.Output);
        // The signer's output for a PE job must mention its Sections.
        Assert.Contains("Sections", result.Output);

        var signed = Path.Combine(dir, "signed.exe");
        var verify = PeTests.Verify(signed);
        Assert.True(verify.ExitCode == 0, verify.Output);
        // The PE verifier's report must show the timestamp server's signature as verified.
        Assert.Contains("Timestamp Server Signature verification: ok", verify.Output);
        // For the certificate table this directory entry holds a file offset, not an RVA; the
        // search for the DataStore header starts there.
        int securityOffset = new PEHeaders(File.OpenRead(signed)).PEHeader!.CertificateTableDirectory.RelativeVirtualAddress;
        using var reader = new BinaryReader(File.OpenRead(signed));
        Assert.Equal(DataStore.Version.V3, DataStore.ReadHeader(reader, DataStore.FindHeaderOffset(reader, securityOffset)).Version);
    }

    [Fact]
    public void ElfGetsADataStoreSectionAndStillRuns()
    {
        // A real ELF executable is needed, so the test depends on /bin/echo and, below, on
        // readelf.
        File.Copy("/bin/echo", Path.Combine(dir, "echo"));

        // No identity or timestamp is given; the job must succeed with only --datastore.
        var result = Signer(dir, Args("--source=echo", "--target=echo-signed", "--datastore"));
        Assert.True(result.ExitCode == 0, result.Output);

        var signed = Path.Combine(dir, "echo-signed");
        // readelf -S lists the section headers, which must include the new section.
        Assert.Contains(".datastore", Tool.Check("readelf", "-S", signed));
        // Gives the output the Unix mode of /bin/echo so that it can be executed.
        File.SetUnixFileMode(signed, File.GetUnixFileMode("/bin/echo"));
        // The signed copy must still print its argument followed by a newline.
        Assert.Equal("hello\n", Tool.Check(signed, "hello"));
    }

    [Fact]
    public void DmgFromTheDmgToolIsSigned()
    {
        Directory.CreateDirectory(Path.Combine(dir, "src"));
        File.WriteAllText(Path.Combine(dir, "src", "readme.txt"), "read me");
        // The DMG console packs the src folder into out.dmg with the volume name Vol.
        var made = StandIns.Run("Solid.DMG.ConsoleApp", new[] { "--source=src", "--target=out.dmg", "--volume=Vol" }, workDir: dir);
        Assert.True(made.ExitCode == 0, made.Output);

        var result = Signer(dir, Args("--source=out.dmg", "--target=signed.dmg", "--timestamp=" + SigningStandIns.TsaUrl).Concat(Identity).ToArray());
        Assert.True(result.ExitCode == 0, result.Output);

        // The signature check of the signed image must name the timestamp token attribute.
        Assert.Contains("id-smime-aa-timeStampToken", DmgTests.CheckSignature(dir, "signed.dmg", "signed"));
    }

    [Fact]
    public void ErrorsAreReported()
    {
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a signable file");
        File.WriteAllText(Path.Combine(dir, "a.json"), "{}");

        // A .txt file of plain text matches no signable format and must fail with that message.
        var unknown = Signer(dir, Args("--source=notes.txt", "--target=out.txt").Concat(Identity).ToArray());
        Assert.NotEqual(0, unknown.ExitCode);
        Assert.Contains("Unsupported or unknown file format", unknown.Output);

        // This job passes its own PKCS #12 arguments with a wrong password instead of Identity.
        var wrongPassword = Signer(dir, Args("--source=a.json", "--target=a.jws", "--timestamp=" + SigningStandIns.TsaUrl, "--pkcs12=" + Pki("codesign.pfx"), "--password=wrong"));
        Assert.NotEqual(0, wrongPassword.ExitCode);
        Assert.Contains("Unable to load pkcs #12 file", wrongPassword.Output);

        // a signing job without an identity gets the usage
        var noIdentity = Signer(dir, Args("--source=a.json", "--target=a.jws", "--timestamp=" + SigningStandIns.TsaUrl));
        // Without an identity the program exits with 1 and prints usage that names
        // --identity=VALUE, and no token file may be written.
        Assert.Equal(1, noIdentity.ExitCode);
        Assert.Contains("--identity=VALUE", noIdentity.Output);
        Assert.False(File.Exists(Path.Combine(dir, "a.jws")));
    }

    [Fact]
    public void IdentityFromTheCurrentUserStoreSignsBySubjectAndThumbprint()
    {
        // HOME is set only in the child's environment and points at a temporary home whose
        // CurrentUser store holds the plain identity.
        var home = new Dictionary<string, string> { ["HOME"] = CurrentUserStore.HomeWithIdentity(Pki("codesign-plain.pfx")) };
        var leaf = X509CertificateLoader.LoadCertificateFromFile(Pki("codesign-plain.pem"));
        File.WriteAllText(Path.Combine(dir, "a.json"), "{\"n\": 1}");

        // The same identity is looked up once by subject text and once by thumbprint.
        foreach (var identity in new[] { "Solid Test Code Signing", leaf.Thumbprint })
        {
            var result = Signer(dir, Args("--source=a.json", "--target=a.jws", "--timestamp=" + SigningStandIns.TsaUrl, "--identity=" + identity, "--store=user"), env: home);
            Assert.True(result.ExitCode == 0, result.Output);

            var token = File.ReadAllText(Path.Combine(dir, "a.jws"));
            var header = JObject.Parse(System.Text.Encoding.UTF8.GetString(Jws.Base64UrlDecode(token.Split('.')[0])));
            // The first x5c entry is standard base64, not base64url, of the leaf certificate's DER
            // bytes.
            Assert.Equal(Convert.ToBase64String(leaf.RawData), header["x5c"]![0]!.ToString());
            // Decoded without a JWKS, the payload must still give n equal to 1.
            Assert.Equal(1, (int)Jws.DecodeX509(token, false)["n"]!);
            // Removing the token makes the second pass show that it wrote its own file.
            File.Delete(Path.Combine(dir, "a.jws"));
        }

        // An identity that matches nothing in that store is reported as not loadable.
        var missing = Signer(dir, Args("--source=a.json", "--target=a.jws", "--timestamp=" + SigningStandIns.TsaUrl, "--identity=No Such Identity"), env: home);
        Assert.Contains("Unable to load cert from store", missing.Output);
    }
}
