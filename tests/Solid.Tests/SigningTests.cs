using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Logging;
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
    /// <summary>
    /// Lazy's default mode runs the script once even when tests run in parallel, so they all share
    /// one PKI folder.
    /// </summary>
    static readonly Lazy<string> pki = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("pki").FullName;
        var info = new System.Diagnostics.ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(StandIns.Root, "tests", "pki", "make-pki.sh"));
        info.ArgumentList.Add(dir);
        using var process = System.Diagnostics.Process.Start(info)!;
        // Stdout is drained asynchronously while stderr is read, so neither pipe can fill and
        // block the script.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Both streams go into the message because the script may report its failure on either.
        if (process.ExitCode != 0) throw new InvalidOperationException("make-pki.sh failed: " + output.Result + error);
        return dir;
    });
    static readonly Lazy<string> tsa = new(() =>
    {
        var ready = Path.Combine(Directory.CreateTempSubdirectory("tsa").FullName, "ready");
        // Port 0 lets the server pick a free port. It writes its URL into the ready file.
        StandIns.StartBackground(StandIns.Dll("stubs/timestamp", "Solid.Stubs.Timestamp"), "--port", "0",
            "--cert", Pki("tsa.pem"), "--key", Pki("tsa.key"), "--chain", Pki("ca.pem"), "--ready", ready);
        StandIns.WaitFor(ready);
        Thread.Sleep(100);
        // Trim drops the trailing newline after the URL.
        return File.ReadAllText(ready).Trim();
    });

    /// <summary>A file of the test PKI.</summary>
    public static string Pki(string name) => Path.Combine(pki.Value, name);

    /// <summary>The URL of the timestamp stand-in.</summary>
    public static string TsaUrl => tsa.Value;
}

/// <summary>Signing pieces of Solid.Common: PKCS #12, certificate store, JSON signing, DataStore (issue 11).</summary>
public class SigningTests
{
    static string Pki(string name) => SigningStandIns.Pki(name);

    /// <summary>
    /// Records log messages so a test can assert that an error was reported rather than thrown.
    /// </summary>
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
        // The leaf with the private key comes first, and the chain follows.
        Assert.True(certs[0].HasPrivateKey);
        Assert.Contains("ABCDE12345", certs[0].Subject);
        Assert.Contains(certs.Cast<X509Certificate2>(), c => c.Thumbprint == ca.Thumbprint);
        // The leaf and the CA, and nothing else.
        Assert.Equal(2, certs.Count);

        var progress = new Collect();
        // A wrong password yields null and an Error message, not an exception.
        Assert.Null(PKCS12.Load(Pki("codesign.pfx"), "wrong", progress));
        Assert.Contains(progress.Messages, m => m.Type == LogMessageType.Error);
    }

    [Fact]
    public void PemEcKeyWhosePrivateScalarStartsWithAZeroByteLoads()
    {
        // P-256 exports D as a fixed 32 bytes, so a leading zero is kept. Each key has a 1 in 256
        // chance, about 256 tries on average.
        ECParameters parameters;
        do
            parameters = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportParameters(true);
        while (parameters.D![0] != 0);

        var key = (ECDsa)Solid.Common.Signing.LocalKeyStoreSigner.LoadPrivateKeyFromPem(ECDsa.Create(parameters).ExportECPrivateKeyPem());
        // Compared byte for byte, so a loader that drops or shifts the leading zero fails.
        Assert.Equal(parameters.D, key.ExportParameters(true).D);
    }

    [Fact]
    public void JsonSigningWithAJwksWithoutTheCertificateIsRefused()
    {
        var certs = PKCS12.Load(Pki("codesign-plain.pfx"), SigningStandIns.Password);
        // a JWKS without the certificate has no kid for it
        Assert.Throws<ArgumentException>(() => JToken.Parse("{}").Sign(certs, new JObject { ["keys"] = new JArray() }));
    }

    [Fact]
    public void DataStoreBlockIsReadBackByItsOwnReader()
    {
        var data = Encoding.UTF8.GetBytes("{\"license\": \"test\"}");
        var block = DataStore.GetBytes(4096, data, DataStore.Version.V3);
        // The block sits at offset 100, between 100 and 16 zero bytes.
        var file = new byte[100].Concat(block).Concat(new byte[16]).ToArray();
        using var reader = new BinaryReader(new MemoryStream(file));

        // The search starts at 40, before the block, and must land on 100.
        long offset = DataStore.FindHeaderOffset(reader, 40);
        Assert.Equal(100, offset);
        var header = DataStore.ReadHeader(reader, offset);
        Assert.Equal((DataStore.Version.V3, 4), (header.Version, header.PaddedLength));
        Assert.Equal(block.Length, DataStore.GetBytes(header).Length);
        Assert.Equal(data, DataStore.ReadPayload(block, header.Version));

        var v2 = DataStore.GetBytes(1500, data, DataStore.Version.V2);
        Assert.Equal(data, DataStore.ReadPayload(v2, DataStore.Version.V2));
        // Flipping one bit of the last byte must make the V2 read throw.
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
        // Exportable is needed so that Export can include the private key. The file is then
        // written with no password and named by thumbprint.
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, SigningStandIns.Password, X509KeyStorageFlags.Exportable);
        File.WriteAllBytes(Path.Combine(my, certificate.Thumbprint + ".pfx"), certificate.Export(X509ContentType.Pkcs12));
        return home;
    }
}
