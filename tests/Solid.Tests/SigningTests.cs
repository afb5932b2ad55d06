using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.Signing;
using Xunit;

namespace Solid.Tests;

/// <summary>
/// The test PKI (tests/pki/make-pki.sh) and the timestamp stand-in (stubs/timestamp), each made or started once per run.
/// </summary>
public static class SigningStandIns
{
    public const string Password = "test-password";

    /// <summary>The library logs through Log; in the test process nothing has set it up.</summary>
    public static void UseLog() => Log.SetGlobalProgress(new Progress<LogMessage>());
    static readonly Lazy<string> pki = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("pki").FullName;
        var info = new System.Diagnostics.ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(StandIns.Root, "tests", "pki", "make-pki.sh"));
        info.ArgumentList.Add(dir);
        using var process = System.Diagnostics.Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("make-pki.sh failed: " + output.Result + error);
        return dir;
    });
    static readonly Lazy<string> tsa = new(() =>
    {
        var ready = Path.Combine(Directory.CreateTempSubdirectory("tsa").FullName, "ready");
        StandIns.StartBackground(StandIns.Dll("stubs/timestamp", "Solid.Stubs.Timestamp"), "--port", "0",
            "--cert", Pki("tsa.pem"), "--key", Pki("tsa.key"), "--chain", Pki("ca.pem"), "--ready", ready);
        StandIns.WaitFor(ready);
        Thread.Sleep(100);
        return File.ReadAllText(ready).Trim();
    });

    /// <summary>A file of the test PKI.</summary>
    public static string Pki(string name) => Path.Combine(pki.Value, name);

    /// <summary>The URL of the timestamp stand-in.</summary>
    public static string TsaUrl => tsa.Value;
}

/// <summary>Signing pieces of Solid.Common: PKCS #12, certificate store, RFC 3161 timestamps, JSON signing, DataStore (issue 11).</summary>
public class SigningTests
{
    static string Pki(string name) => SigningStandIns.Pki(name);

    class Collect : IProgress<LogMessage>
    {
        public readonly List<LogMessage> Messages = new();
        public void Report(LogMessage value) => Messages.Add(value);
    }

    [Fact]
    public void Pkcs12LoadsTheKeyWithItsChainAndAWrongPasswordIsReported()
    {
        var certs = PKCS12.Load(Pki("codesign.pfx"), SigningStandIns.Password);
        var ca = X509CertificateLoader.LoadCertificateFromFile(Pki("ca.pem"));
        Assert.True(certs[0].HasPrivateKey);
        Assert.Contains("ABCDE12345", certs[0].Subject);
        Assert.Contains(certs.Cast<X509Certificate2>(), c => c.Thumbprint == ca.Thumbprint);
        Assert.Equal(2, certs.Count);

        var progress = new Collect();
        Assert.Null(PKCS12.Load(Pki("codesign.pfx"), "wrong", progress));
        Assert.Contains(progress.Messages, m => m.Type == LogMessageType.Error);
    }

    [Fact]
    public void JsonSignedAsTheSignerDoesVerifiesWithKidFromTheJwksConsole()
    {
        var dir = Directory.CreateTempSubdirectory("json").FullName;
        var jwks = Path.Combine(dir, "keys.jwks.json");
        var made = StandIns.Run("010_SolidJWKSConsole", "Solid.JWKS.ConsoleApp", new[] { "--source=" + Pki("codesign-plain.pem"), "--target=" + jwks });
        Assert.True(made.ExitCode == 0, made.Output);
        var keys = JObject.Parse(File.ReadAllText(jwks));

        var certs = PKCS12.Load(Pki("codesign-plain.pfx"), SigningStandIns.Password);
        var token = Encoding.UTF8.GetString(JToken.Parse("{\"name\": \"release\", \"n\": [1, 2]}").Sign(certs, keys));

        var header = JObject.Parse(Encoding.UTF8.GetString(Jws.Base64UrlDecode(token.Split('.')[0])));
        Assert.Equal("RS256", header["alg"]!.ToString());
        Assert.Equal(keys["kid"]!.ToString(), header["kid"]!.ToString());
        Assert.Equal(2, ((JArray)header["x5c"]!).Count);
        Assert.Equal("release", Jws.DecodeX509(token, true, keys)["name"]!.ToString());
        // the signature checks with the certificate's public key, without the JWKS
        var parts = token.Split('.');
        var rsa = X509CertificateLoader.LoadCertificateFromFile(Pki("codesign-plain.pem")).GetRSAPublicKey()!;
        Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Jws.Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // a JWKS without the certificate has no kid for it
        Assert.Throws<ArgumentException>(() => JToken.Parse("{}").Sign(certs, new JObject { ["keys"] = new JArray() }));
    }

    [Fact]
    public void TimestampsFromTheStandInVerifyInBothForms()
    {
        SigningStandIns.UseLog();
        var tsaCert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Pki("tsa.pem")));
        var signature = RandomNumberGenerator.GetBytes(256);

        // RFC 3161 with the request policy the Mach-O signer sends
        var token = new TimeStampToken(Timestamp.GetCounterSignature(new Uri(SigningStandIns.TsaUrl), signature, "SHA256", TimestampFormat.RFC3161, "1.2.3.4.5.6"));
        token.Validate(tsaCert);
        Assert.Equal(SHA256.HashData(signature), token.TimeStampInfo.GetMessageImprintDigest());
        Assert.Equal("1.2.3.4.5.6", token.TimeStampInfo.Policy);

        // legacy Authenticode: PKCS #7 over the signature bytes, signed by the TSA
        var signer = new LocalKeyStoreSigner(PKCS12.Load(Pki("codesign.pfx"), SigningStandIns.Password)[0], new X509Certificate2Collection()) { TimestampUri = new Uri(SigningStandIns.TsaUrl + "#authenticode") };
        Assert.Equal(TimestampFormat.Authenticode, signer.TimestampFormat);
        var legacy = Timestamp.GetCounterSignature(signer.TimestampUri, signature, "SHA256", signer.TimestampFormat);
        var content = new MemoryStream();
        legacy.SignedContent.Write(content);
        Assert.Equal(signature, content.ToArray());
        Assert.True(legacy.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().Verify(tsaCert));
        Assert.Single(SignatureUtils.CreateCounterSignatureAttributes(legacy, signer.TimestampFormat));
    }

    [Fact]
    public void DataStoreBlockIsReadBackByItsOwnReader()
    {
        var data = Encoding.UTF8.GetBytes("{\"license\": \"test\"}");
        var block = DataStore.GetBytes(4096, data, DataStore.Version.V3);
        var file = new byte[100].Concat(block).Concat(new byte[16]).ToArray();
        using var reader = new BinaryReader(new MemoryStream(file));

        long offset = DataStore.FindHeaderOffset(reader, 40);
        Assert.Equal(100, offset);
        var header = DataStore.ReadHeader(reader, offset);
        Assert.Equal((DataStore.Version.V3, 4), (header.Version, header.PaddedLength));
        Assert.Equal(block.Length, DataStore.GetBytes(header).Length);
        Assert.Equal(data, DataStore.ReadPayload(block, header.Version));

        var v2 = DataStore.GetBytes(1500, data, DataStore.Version.V2);
        Assert.Equal(data, DataStore.ReadPayload(v2, DataStore.Version.V2));
        v2[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => DataStore.ReadPayload(v2, DataStore.Version.V2));
    }
}

/// <summary>
/// The .NET CurrentUser\My store of a temporary HOME. On Linux .NET keeps that store as one password-less PKCS #12 file per
/// certificate in ~/.dotnet/corefx/cryptography/x509stores/my, and it fixes the home folder at its first use, so a test
/// cannot switch HOME in its own process: the identity is written there and the programs are run with HOME set to it.
/// </summary>
public static class CurrentUserStore
{
    public static string HomeWithIdentity(string pfx)
    {
        var home = Directory.CreateTempSubdirectory("home").FullName;
        var my = Directory.CreateDirectory(Path.Combine(home, ".dotnet", "corefx", "cryptography", "x509stores", "my")).FullName;
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, SigningStandIns.Password, X509KeyStorageFlags.Exportable);
        File.WriteAllBytes(Path.Combine(my, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pkcs12));
        return home;
    }
}
