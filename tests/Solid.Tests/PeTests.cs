using System.Diagnostics;
using System.Reflection.PortableExecutable;
using Solid.Common;
using Solid.PE;
using Xunit;

namespace Solid.Tests;

/// <summary>Authenticode signing of PE files (016 Solid.PE, issue 15), checked with osslsigncode.</summary>
public class PeTests
{
    readonly string dir = Directory.CreateTempSubdirectory("pe").FullName;

    /// <summary>PE files the .NET runtime ships, already signed by their maker: System.Runtime.dll is PE32, System.Console.dll PE32+.</summary>
    public static string RuntimeFile(string name) => Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location)!, name);

    public static (int ExitCode, string Output) Verify(string file)
    {
        var info = new ProcessStartInfo("osslsigncode") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "verify", "-in", file, "-CAfile", SigningStandIns.Pki("ca.pem"), "-TSA-CAfile", SigningStandIns.Pki("ca.pem") })
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    string Sign(string source, string name, string? timestamp, bool dataStore = false)
    {
        var pe = new PortableExecutable();
        pe.Load(source);
        pe.Sign(PKCS12.Load(SigningStandIns.Pki("codesign-plain.pfx"), SigningStandIns.Password), timestamp == null ? null : new Uri(timestamp), dataStore);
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
        var resigned = Sign(pe32, "resigned.dll", null);

        foreach (var file in new[] { pe32, pe64, resigned })
        {
            var result = Verify(file);
            Assert.True(result.ExitCode == 0, result.Output);
            Assert.Contains("Signature verification: ok", result.Output);
            Assert.Contains("Number of verified signatures: 1", result.Output);
            Assert.DoesNotContain("invalid PE checksum", result.Output);
            Assert.DoesNotContain("O=Microsoft", result.Output);
        }
        Assert.Contains("Timestamp Server Signature verification: ok", Verify(pe32).Output);
        Assert.Contains("Timestamp Server Signature verification: ok", Verify(pe64).Output);
        Assert.DoesNotContain("CN=Solid Test TSA", Verify(resigned).Output);
        Assert.Equal(new PEHeaders(File.OpenRead(RuntimeFile("System.Console.dll"))).PEHeader!.Magic, new PEHeaders(File.OpenRead(pe64)).PEHeader!.Magic);
    }

    [Fact]
    public void DataStoreBlockIsFoundAfterTheSecurityOffsetAndNonPeFilesAreRefused()
    {
        var signed = Sign(RuntimeFile("System.Runtime.dll"), "datastore.dll", null, dataStore: true);
        Assert.Equal(0, Verify(signed).ExitCode);
        int securityOffset = new PEHeaders(File.OpenRead(signed)).PEHeader!.CertificateTableDirectory.RelativeVirtualAddress;
        using (var reader = new BinaryReader(File.OpenRead(signed)))
        {
            var header = DataStore.ReadHeader(reader, DataStore.FindHeaderOffset(reader, securityOffset));
            Assert.Equal((DataStore.Version.V3, DataStore.DefaultSize / 1024), (header.Version, header.PaddedLength));
        }

        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, new string('x', 200));
        Assert.False(PortableExecutable.IsValid(text));
        Assert.True(PortableExecutable.IsValid(signed));
        var fake = Path.Combine(dir, "fake.exe");
        File.WriteAllText(fake, "MZ" + new string('x', 200));
        Assert.True(PortableExecutable.IsValidExtension(fake));
        Assert.False(PortableExecutable.IsValid(fake));
        Assert.Throws<BadImageFormatException>(() => new PortableExecutable().Load(fake));
    }
}
