/*
 * Signs two runtime assemblies, one PE32 and one PE32+, with a PKCS#12 certificate and checks each
 * result with osslsigncode. Sign always runs Load, Sign, Compile and Save in that order and writes
 * into a temporary folder. Verify trusts the same CA file for both the code signature and the
 * timestamp. A second test checks that files which are not PE images are refused, even when the
 * name and the leading MZ bytes look right.
 */
using System.Reflection.PortableExecutable;
using Solid.Common;
using Solid.PE;
using Xunit;

namespace Solid.Tests;

/// <summary>Authenticode signing of PE files (016 Solid.PE, issue 15), checked with osslsigncode.</summary>
public class PeTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own temporary
    /// folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("pe").FullName;

    /// <summary>PE files the .NET runtime ships, already signed by their maker: System.Runtime.dll is PE32, System.Console.dll PE32+.</summary>
    public static string RuntimeFile(string name) => Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, name);

    public static (int ExitCode, string Output) Verify(string file) =>
        Tool.Run("osslsigncode", "verify", "-in", file, "-CAfile", SigningStandIns.Pki("ca.pem"), "-TSA-CAfile", SigningStandIns.Pki("ca.pem"));

    string Sign(string source, string name, string? timestamp)
    {
        var pe = new PortableExecutable();
        pe.Load(source);
        // A null timestamp string passes a null URI, so the file is signed without a timestamp.
        pe.Sign(PKCS12.Load(SigningStandIns.Pki("codesign-plain.pfx"), SigningStandIns.Password), timestamp == null ? null : new Uri(timestamp), false);
        pe.Compile();
        pe.Save(Path.Combine(dir, name));
        return Path.Combine(dir, name);
    }

    [Fact]
    public void Pe32AndPe32PlusVerifyWithTimestampsInBothFormsAndResigningReplacesTheSignature()
    {
        SigningStandIns.UseLog();
        var pe32 = Sign(RuntimeFile("System.Runtime.dll"), "pe32.dll", SigningStandIns.TsaUrl);
        var pe64 = Sign(RuntimeFile("System.Console.dll"), "pe64.dll", SigningStandIns.TsaUrl + "#authenticode");
        // Re-signs the already signed pe32 output with no timestamp. The checks below expect
        // exactly one signature and no test TSA name, so the earlier signature and its timestamp
        // must be replaced rather than kept.
        var resigned = Sign(pe32, "resigned.dll", null);

        foreach (var file in new[] { pe32, pe64, resigned })
        {
            var result = Verify(file);
            Assert.True(result.ExitCode == 0, result.Output);
            Assert.Contains("Signature verification: ok", result.Output);
            Assert.Contains("Number of verified signatures: 1", result.Output);
            Assert.DoesNotContain("invalid PE checksum", result.Output);
            // The runtime file's own signer must no longer show in the signed copy.
            Assert.DoesNotContain("O=Microsoft", result.Output);
        }
        Assert.Contains("Timestamp Server Signature verification: ok", Verify(pe32).Output);
        Assert.Contains("Timestamp Server Signature verification: ok", Verify(pe64).Output);
        Assert.DoesNotContain("CN=Solid Test TSA", Verify(resigned).Output);
        // Compares the optional-header magic, so the signed copy of the PE32+ file must still be
        // PE32+.
        Assert.Equal(new PEHeaders(File.OpenRead(RuntimeFile("System.Console.dll"))).PEHeader!.Magic, new PEHeaders(File.OpenRead(pe64)).PEHeader!.Magic);
    }

    [Fact]
    public void NonPeFilesAreRefused()
    {
        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, new string('x', 200));
        Assert.False(PortableExecutable.IsValid(text));
        Assert.True(PortableExecutable.IsValid(RuntimeFile("System.Runtime.dll")));
        var fake = Path.Combine(dir, "fake.exe");
        // Starts with the MZ bytes and has an executable extension, but the rest is not a PE
        // image.
        File.WriteAllText(fake, "MZ" + new string('x', 200));
        Assert.True(PortableExecutable.IsValidExtension(fake));
        Assert.False(PortableExecutable.IsValid(fake));
        Assert.Throws<BadImageFormatException>(() => new PortableExecutable().Load(fake));
    }
}
