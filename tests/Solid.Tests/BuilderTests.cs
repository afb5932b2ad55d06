/*
 * Runs the builder console on a host for each platform and reads the output back. The skin is
 * found as a zip after SkinStore.VXHeader, and the version record is found through DataStore,
 * starting from the skin's offset. Each test makes a host folder with HostDir and passes that
 * folder as --platform to Build. Build runs in the per-test temp folder with version 2.5 and
 * product name Norvivik, and AssertSkinAndVersion checks those values and the skin files.
 */
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using Newtonsoft.Json.Linq;
using Solid.Common;
using Solid.Common.Extensions;
using Xunit;

namespace Solid.Tests;

/// <summary>The builder console (011): a host with the skin and version information appended.</summary>
public class BuilderTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp folder and skin.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("builder").FullName;
    readonly string skin;

    public BuilderTests()
    {
        skin = Directory.CreateDirectory(Path.Combine(dir, "skin")).FullName;
        Directory.CreateDirectory(Path.Combine(skin, "img"));
        File.WriteAllText(Path.Combine(skin, "index.html"), "<html>skin</html>");
        // Five bytes, matched by the entry length checked in AssertSkinAndVersion.
        File.WriteAllBytes(Path.Combine(skin, "img", "logo.png"), [1, 2, 3, 4, 5]);
    }

    /// <summary>
    /// Extra arguments are appended after the fixed ones.
    /// </summary>
    StandIns.Result Build(string platform, string output, params string[] extra) =>
        StandIns.Run("Solid.Builder.ConsoleApp",
            [$"--platform={platform}", $"--skin={skin}", $"--output={output}", "--version=2.5", "--productName=Norvivik", .. extra], workDir: dir);

    string HostDir(string platform, string name, Action<string> make)
    {
        // Creates bin/<platform> and lets make create the host file inside it. The folder, not the
        // file, is what Build receives.
        var hostDir = Directory.CreateDirectory(Path.Combine(dir, "bin", platform)).FullName;
        make(Path.Combine(hostDir, name));
        return hostDir;
    }

    /// <summary>Reads the skin files and the version information back from the built output.</summary>
    void AssertSkinAndVersion(byte[] data)
    {
        // IndexOf returns the first match of the header bytes. If there is none it returns -1, and
        // the MemoryStream constructor below then throws.
        int skinAt = data.AsSpan().IndexOf(SkinStore.VXHeader);
        using var zip = new ZipArchive(new MemoryStream(SkinStore.Read(new MemoryStream(data, skinAt, data.Length - skinAt))));
        Assert.Equal("<html>skin</html>", new StreamReader(zip.GetEntry("index.html")!.Open()).ReadToEnd());
        Assert.Equal(5, zip.GetEntry("img/logo.png")!.Length);

        var reader = new BinaryReader(new MemoryStream(data));
        // The data store header is searched for starting from the skin's offset.
        long storeAt = DataStore.FindHeaderOffset(reader, skinAt);
        var header = DataStore.ReadHeader(reader, storeAt);
        // The payload is read from a slice that begins at the store header, and it holds JSON with
        // the product fields.
        var version = JObject.Parse(System.Text.Encoding.UTF8.GetString(DataStore.ReadPayload(data[(int)storeAt..], header.Version)));
        Assert.Equal("2.5", version["ProductVersion"]!.ToString());
        Assert.Equal("Norvivik", version["ProductName"]!.ToString());
    }

    [Fact]
    public void Lin64HostStillRunsAndCarriesTheSkin()
    {
        var hostDir = HostDir("lin64", "host", host => File.Copy("/bin/echo", host));
        var output = Path.Combine(dir, "branded");
        Assert.Equal(0, Build(hostDir, output).ExitCode);

        // The output is a new file, so it is given echo's permission bits before it is started.
        File.SetUnixFileMode(output, File.GetUnixFileMode("/bin/echo"));
        var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(output, "still works") { RedirectStandardOutput = true })!;
        // echo prints its argument back, which shows the host still runs with the data appended.
        Assert.Equal("still works", run.StandardOutput.ReadToEnd().Trim());
        AssertSkinAndVersion(File.ReadAllBytes(output));
    }

    [Fact]
    public void Win32HostStaysAPortableExecutable()
    {
        // A managed assembly serves as the Windows host, so PEReader can still find its metadata
        // after the build.
        var hostDir = HostDir("win32", "host.exe", host => File.Copy(typeof(SkinStore).Assembly.Location, host));
        var output = Path.Combine(dir, "branded.exe");
        Assert.Equal(0, Build(hostDir, output).ExitCode);

        using (var pe = new PEReader(File.OpenRead(output)))
            Assert.True(pe.HasMetadata);
        AssertSkinAndVersion(File.ReadAllBytes(output));
    }

    [Fact]
    public void MacHostAppGetsTheSkinInItsResources()
    {
        var hostDir = HostDir("mac", "host.app", app =>
        {
            Directory.CreateDirectory(Path.Combine(app, "Contents", "MacOS"));
            File.WriteAllText(Path.Combine(app, "Contents", "Info.plist"), "<plist/>");
            File.Copy("/bin/echo", Path.Combine(app, "Contents", "MacOS", "host"));
        });
        var output = Path.Combine(dir, "Branded.app");
        Assert.Equal(0, Build(hostDir, output).ExitCode);

        // The bundle's own files are copied unchanged, and the skin goes into a separate
        // Contents/Resources/skin file.
        Assert.Equal("<plist/>", File.ReadAllText(Path.Combine(output, "Contents", "Info.plist")));
        Assert.True(File.Exists(Path.Combine(output, "Contents", "MacOS", "host")));
        AssertSkinAndVersion(File.ReadAllBytes(Path.Combine(output, "Contents", "Resources", "skin")));
    }

    [Fact]
    public void MissingHostAndBadNameAreReported()
    {
        // A platform folder that does not exist ends with exit code 2 and a Host not found
        // message.
        var missing = Build(Path.Combine(dir, "nowhere", "lin64"), Path.Combine(dir, "out"));
        Assert.Equal(2, missing.ExitCode);
        Assert.Contains("Host not found", missing.Output);

        var hostDir = HostDir("lin64", "host", host => File.Copy("/bin/echo", host));
        // A slash in the product name is refused with exit code 2.
        var badName = Build(hostDir, Path.Combine(dir, "out"), "--productName=a/b");
        Assert.Equal(2, badName.ExitCode);
        Assert.Contains("Product name contains invalid characters", badName.Output);
    }
}
