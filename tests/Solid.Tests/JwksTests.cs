/*
 * Runs the JWKS console in a per-test temp folder and checks the JSON it writes against values
 * computed here from the same keys and certificates. One RSA and one EC certificate serve every
 * test. The tests cover single-certificate output, a set built from a directory, adding and
 * deleting by kid, and the usage text shown for a bad target name.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Solid.Tests;

/// <summary>The JWKS console (010): create, add and delete.</summary>
public class JwksTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("jwks").FullName;
    static readonly RSA rsa = RSA.Create(2048);
    // a fixed P-256 key whose x coordinate begins with a zero byte
    static readonly ECDsa ec = Ec("MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgqRRkmv2fx90gKEkRTXiCMCNllzM3ME8Bfoiz66J1n96hRANCAAQAWgv+cZz00qyVdkvxbfzv7CBXaXIqUnHtqmE57ZI2bcsQPASViDh3CiwWFB/MS909G+xXiekY9oqWom3FD+6M");
    static ECDsa Ec(string pkcs8) { var key = ECDsa.Create(); key.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8), out _); return key; }

    /// <summary>
    /// Certificates are self-signed and valid for one day from creation.
    /// </summary>
    static X509Certificate2 Certificate(CertificateRequest request) => request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
    static readonly X509Certificate2 rsaCert = Certificate(new CertificateRequest("CN=rsa", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    static readonly X509Certificate2 ecCert = Certificate(new CertificateRequest("CN=ec", ec, HashAlgorithmName.SHA256));

    /// <summary>
    /// Base64url without padding: the bytes {0xfb, 0xff} are "+/8=" in standard Base64 and become
    /// "-_8".
    /// </summary>
    static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The tests write input files into dir and read results from it, and pass only relative names
    /// for --source and --target.
    /// </summary>
    StandIns.Result Jwks(params string[] args) => StandIns.Run("Solid.JWKS.ConsoleApp", args, workDir: dir);

    JObject Read(string name) => JObject.Parse(File.ReadAllText(Path.Combine(dir, name)));

    [Fact]
    public void CreateFromCertificatesGivesKeysWithTheirParameters()
    {
        File.WriteAllText(Path.Combine(dir, "rsa.pem"), rsaCert.ExportCertificatePem());
        Assert.Equal(0, Jwks("--source=rsa.pem", "--target=rsa.jwks.json").ExitCode);
        var key = Read("rsa.jwks.json");
        var p = rsa.ExportParameters(false);
        Assert.Equal(("RSA", "RS256"), (key["kty"]!.ToString(), key["alg"]!.ToString()));
        Assert.Equal(B64Url(p.Modulus!), key["n"]!.ToString());
        Assert.Equal(B64Url(p.Exponent!), key["e"]!.ToString());
        // The kid is the base64url SHA-1 of the DER certificate, and x5t must carry that same
        // value.
        Assert.Equal(B64Url(SHA1.HashData(rsaCert.RawData)), key["kid"]!.ToString());
        Assert.Equal(key["kid"]!.ToString(), key["x5t"]!.ToString());
        Assert.Equal(B64Url(SHA256.HashData(rsaCert.RawData)), key["x5t#S256"]!.ToString());

        File.WriteAllBytes(Path.Combine(dir, "ec.der"), ecCert.RawData);
        Assert.Equal(0, Jwks("--source=ec.der", "--target=ec.jwks.json").ExitCode);
        key = Read("ec.jwks.json");
        var q = ec.ExportParameters(false).Q;
        Assert.Equal(("EC", "ES256", "P-256"), (key["kty"]!.ToString(), key["alg"]!.ToString(), key["crv"]!.ToString()));
        // B64Url keeps every byte of the coordinate, so for this key the expected x keeps its
        // leading zero byte.
        Assert.Equal((B64Url(q.X!), B64Url(q.Y!)), (key["x"]!.ToString(), key["y"]!.ToString()));

        // a JWS signed with the key verifies through the set
        var signed = B64Url(System.Text.Encoding.UTF8.GetBytes($"{{\"alg\":\"ES256\",\"kid\":\"{key["kid"]}\"}}")) + "." + B64Url("{\"n\":1}"u8.ToArray());
        // ECDsa.SignData returns r followed by s, the form a JWS ES256 signature uses, computed
        // over the ASCII bytes of "header.payload".
        var token = signed + "." + B64Url(ec.SignData(System.Text.Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
        Assert.Equal(1, (int)Solid.Common.Jws.DecodeX509(token, true, Read("ec.jwks.json"))["n"]!);
    }

    [Fact]
    public void DirectorySourceGivesASetAndAddAndDeleteChangeIt()
    {
        var certs = Directory.CreateDirectory(Path.Combine(dir, "certs")).FullName;
        File.WriteAllText(Path.Combine(certs, "rsa.pem"), rsaCert.ExportCertificatePem());
        File.WriteAllBytes(Path.Combine(certs, "ec.cer"), ecCert.RawData);
        Assert.Equal(0, Jwks("--source=certs", "--target=set.jwks.json").ExitCode);
        Assert.Equal(2, ((JArray)Read("set.jwks.json")["keys"]!).Count);

        File.WriteAllText(Path.Combine(dir, "rsa.pem"), rsaCert.ExportCertificatePem());
        Assert.Equal(0, Jwks("--source=rsa.pem", "--target=one.jwks.json").ExitCode);
        // A single-certificate target holds one key object with kid at the top level, not a "keys"
        // array.
        var kid = Read("one.jwks.json")["kid"]!.ToString();

        // a key already in the set is not added twice
        Assert.Equal(0, Jwks("--add", "--source=rsa.pem", "--target=set.jwks.json").ExitCode);
        Assert.Equal(2, ((JArray)Read("set.jwks.json")["keys"]!).Count);

        // Deleting the RSA kid from the two-key set leaves only the EC key.
        Assert.Equal(0, Jwks("--delete=" + kid, "--source=set.jwks.json", "--target=less.jwks.json").ExitCode);
        var left = (JArray)Read("less.jwks.json")["keys"]!;
        Assert.Equal("EC", Assert.Single(left)["kty"]!.ToString());

        // a set made from one certificate
        Assert.Equal(0, Jwks("--delete=" + kid, "--source=one.jwks.json", "--target=none.jwks.json").ExitCode);
        Assert.Empty((JArray)Read("none.jwks.json")["keys"]!);
    }

    [Fact]
    public void TargetWithoutJwksExtensionShowsHelp()
    {
        // rsa.pem is never written in this test's folder.
        var result = Jwks("--source=rsa.pem", "--target=out.json");
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("Usage:", result.Output);
    }
}
