/*
 * Builds a fixture .app bundle on disk, signs it by running the signer console, and checks the
 * result independently of the signer. Each bundle's CodeResources must seal exactly the expected
 * files, with a SHA-256 hash2 for plain files and a cdhash for signed nested code. Each
 * executable's signature must carry the bundle identifier and the hashes of Info.plist and
 * CodeResources. The tests call MakeBundle, then Sign, then CheckCodeResources and CheckExecutable
 * in that order. CheckCodeResources is applied separately to the app's Contents and to each nested
 * bundle folder.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Solid.Common;
using Solid.MachO;
using Xunit;

namespace Solid.Tests;

/// <summary>Signing .app bundles with nested code through the signer console (issues 14 and 18, 005 Solid.MachO).</summary>
public class AppBundleTests
{
    /// <summary>
    /// Runs before each test, because xUnit creates a new instance of the class for every test.
    /// </summary>
    public AppBundleTests() => SigningStandIns.UseLog();


    /// <summary>
    /// Builds a minimal property list with only the executable name and the bundle identifier. The
    /// identifiers asserted later, such as com.solid.helper, come from the CFBundleIdentifier
    /// written here.
    /// </summary>
    static string InfoPlist(string executable, string identifier) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n" +
        $"\t<key>CFBundleExecutable</key>\n\t<string>{executable}</string>\n\t<key>CFBundleIdentifier</key>\n\t<string>{identifier}</string>\n</dict>\n</plist>\n";

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    static void Copy(string fixture, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Path.Combine(MachOFixtures.Dir, fixture), path);
    }

    /// <summary>Test.app: main arm64 executable, resources (a localization, a dot file, .DS_Store), a framework and a helper app.</summary>
    static string MakeBundle()
    {
        // Each call gets a fresh temp folder, so a test can place its signed target beside the
        // source as a sibling without clashing with other tests.
        var app = Path.Combine(Directory.CreateTempSubdirectory("bundle").FullName, "Test.app");
        var contents = Path.Combine(app, "Contents");
        Write(Path.Combine(contents, "Info.plist"), InfoPlist("Test", "com.solid.test"));
        // Three different fixture binaries are used: arm for the main executable, libf.dylib for
        // the framework and x86 for the helper.
        Copy("arm", Path.Combine(contents, "MacOS", "Test"));
        Write(Path.Combine(contents, "Resources", "readme.txt"), "read me");
        Write(Path.Combine(contents, "Resources", "en.lproj", "Localizable.strings"), "\"hello\" = \"hello\";");
        // The dot file is expected to be sealed, while the .DS_Store next to it is one of the
        // names CheckCodeResources leaves out.
        Write(Path.Combine(contents, "Resources", ".settings"), "hidden=1");
        Write(Path.Combine(contents, "Resources", ".DS_Store"), "finder");
        var framework = Path.Combine(contents, "Frameworks", "Lib.framework");
        Copy("libf.dylib", Path.Combine(framework, "Lib"));
        // The framework keeps its Info.plist under Resources rather than at its root, and the
        // com.solid.lib identifier checked later comes from this file.
        Write(Path.Combine(framework, "Resources", "Info.plist"), InfoPlist("Lib", "com.solid.lib"));
        var helper = Path.Combine(contents, "Library", "LoginItems", "Helper.app", "Contents");
        Write(Path.Combine(helper, "Info.plist"), InfoPlist("Helper", "com.solid.helper"));
        // The helper is a nested .app. Whether it is signed decides whether the outer
        // CodeResources lists it.
        Copy("x86", Path.Combine(helper, "MacOS", "Helper"));
        return app;
    }

    // through the signer console
    internal static void Sign(string source, string target, bool deep, Uri? timestamp = null, byte[]? entitlements = null, string pfx = "codesign.pfx")
    {
        // The pfx name is resolved through SigningStandIns.Pki, so it names a file in the test
        // PKI; the default is codesign.pfx.
        var args = new List<string> { "--source=" + source, "--target=" + target, "--pkcs12=" + SigningStandIns.Pki(pfx), "--password=" + SigningStandIns.Password };
        if (deep) args.Add("--deep");
        if (timestamp != null) args.Add("--timestamp=" + timestamp);
        if (entitlements != null)
        {
            // The console takes entitlements as a file path, so the bytes are written to
            // entitlements.plist in the folder that holds the target.
            var file = Path.Combine(Path.GetDirectoryName(target)!, "entitlements.plist");
            File.WriteAllBytes(file, entitlements);
            args.Add("--entitlements=" + file);
        }
        var result = StandIns.Run("Solid.Signer.ConsoleApp", args.ToArray());
        // A nonzero exit fails the test, and the console output becomes the failure message.
        Assert.True(result.ExitCode == 0, result.Output);
    }

    /// <summary>
    /// A binary counts as signed when otool's load command listing shows an LC_CODE_SIGNATURE
    /// command.
    /// </summary>
    static bool IsSigned(string executable) => Tool.Check("llvm-otool-14", "-l", executable).Contains("LC_CODE_SIGNATURE");

    /// <summary>
    /// Computes the hash that a cdhash entry is compared with: SHA-256 of the first blob of the
    /// first signature, cut to its first 20 bytes.
    /// </summary>
    static byte[] CdHash(string executable) => SHA256.HashData(MachOFixtures.Verify(executable, false)[0].Blobs[0]).Take(20).ToArray();

    /// <summary>Checks CodeResources against the files of a bundle folder (the Contents of an app, or a framework) and returns its files2.</summary>
    static Dictionary<string, object> CheckCodeResources(string root, string executable)
    {
        // files2 maps each sealed path, relative to root, to an entry dictionary.
        var files2 = new Plist(Path.Combine(root, "_CodeSignature", "CodeResources")).GetValue("files2", (Dictionary<string, object>)null!);
        // Expected keys are every file below root, plus any folder with a bundle extension whose
        // executable is already signed. After the paths are made relative, _CodeSignature, the
        // top-level Info.plist, .DS_Store files, the main executable and anything inside a nested
        // bundle are dropped. For example, Frameworks/Lib.framework stays but
        // Frameworks/Lib.framework/Lib goes, because its parent segment has a bundle extension.
        // Paths are split on '/'.
        var expected = Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Where(p => File.Exists(p) || (AppBundle.IsValidExtension(p) && IsSigned(new AppBundleInfo(p).ExecutablePath)))
            .Select(p => Path.GetRelativePath(root, p))
            .Where(p => !p.StartsWith("_CodeSignature") && p != "Info.plist" && !p.EndsWith(".DS_Store") && Path.Join(root, p) != executable)
            .Where(p => !p.Split('/').SkipLast(1).Any(d => AppBundle.IsValidExtension(d)))
            .OrderBy(p => p).ToList();
        // Both sides are sorted, so the check does not depend on order and a failure shows the
        // missing or extra keys.
        Assert.Equal(expected, files2.Keys.OrderBy(k => k).ToList());

        foreach (var (path, value) in files2)
        {
            var entry = (Dictionary<string, object>)value;
            var full = Path.Combine(root, path);
            // A cdhash entry must match the nested code: the executable of a bundle folder, or the
            // file itself when the entry is a file.
            if (entry.TryGetValue("cdhash", out var cdhash))
            {
                var code = Directory.Exists(full) ? new AppBundleInfo(full).ExecutablePath : full;
                Assert.Equal(CdHash(code), (byte[])cdhash);
            }
            else
                Assert.Equal(SHA256.HashData(File.ReadAllBytes(full)), (byte[])entry["hash2"]);
        }
        // The dictionary is returned so that tests can assert on single entries.
        return files2;
    }

    static MachOFixtures.Signature CheckExecutable(string contents, string executable, string identifier)
    {
        // Single throws unless Verify returns exactly one signature for the executable.
        var signature = MachOFixtures.Verify(executable).Single();
        Assert.Equal(identifier, signature.Identifier);
        // Special slot 1 must hold the SHA-256 of the bundle's Info.plist, and slot 3 must hold
        // the SHA-256 of its CodeResources.
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(contents, "Info.plist"))), signature.SpecialSlots[1]);
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(contents, "_CodeSignature", "CodeResources"))), signature.SpecialSlots[3]);
        return signature;
    }

    [Fact]
    public void DeepSigningSignsNestedCodeInsideOutAndSealsTheResources()
    {
        var source = MakeBundle();
        // The target sits beside the source in the same temp folder, and the source itself stays
        // unsigned.
        var target = Path.Combine(Path.GetDirectoryName(source)!, "Signed.app");
        var entitlements = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n\t<key>com.apple.security.app-sandbox</key>\n\t<true/>\n</dict>\n</plist>\n");
        // Deep signing is used, with a timestamp server and a sandbox entitlement, so that every
        // kind of nested code and every signature extra is produced.
        Sign(source, target, true, new Uri(SigningStandIns.TsaUrl), entitlements);

        var contents = Path.Combine(target, "Contents");
        var files2 = CheckCodeResources(contents, Path.Combine(contents, "MacOS", "Test"));
        // .settings is a dot file, and it is still sealed.
        Assert.Contains("Resources/.settings", files2.Keys);
        // Files inside the .lproj folder are sealed with optional set to true.
        Assert.Equal(true, ((Dictionary<string, object>)files2["Resources/en.lproj/Localizable.strings"])["optional"]);
        Assert.True(((Dictionary<string, object>)files2["Frameworks/Lib.framework"]).ContainsKey("cdhash"));
        // The helper is sealed by a requirement string that begins with its own identifier.
        Assert.StartsWith("identifier \"com.solid.helper\" and ", (string)((Dictionary<string, object>)files2["Library/LoginItems/Helper.app"])["requirement"]);

        var main = CheckExecutable(contents, Path.Combine(contents, "MacOS", "Test"), "com.solid.test");
        // Exactly one signer is expected in the main executable's CMS.
        var signer = main.Cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        Assert.NotNull(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
        // Blob 7 of the main signature must contain the entitlements passed to Sign.
        Assert.Contains("app-sandbox", Encoding.UTF8.GetString(main.Blobs[7]));

        var helper = Path.Combine(contents, "Library", "LoginItems", "Helper.app", "Contents");
        // Nested bundles are checked against their own roots: the helper's Contents folder and the
        // framework folder itself.
        CheckCodeResources(helper, Path.Combine(helper, "MacOS", "Helper"));
        CheckExecutable(helper, Path.Combine(helper, "MacOS", "Helper"), "com.solid.helper");
        var framework = Path.Combine(contents, "Frameworks", "Lib.framework");
        CheckCodeResources(framework, Path.Combine(framework, "Lib"));
        Assert.Equal("com.solid.lib", MachOFixtures.Verify(Path.Combine(framework, "Lib")).Single().Identifier);

        // the localization is sealed as optional: the resources still verify without it
        File.Delete(Path.Combine(contents, "Resources", "en.lproj", "Localizable.strings"));
        // The product's own CodeResources class reads the seal back and checks the folder against
        // it. An exception from VerifyResources fails the test.
        var resources = new CodeResources();
        resources.Open(Path.Combine(contents, "_CodeSignature", "CodeResources"));
        resources.VerifyResources(contents);
    }

    [Fact]
    public void DeepSigningKeepsTheLinksOfAVersionedFramework()
    {
        var source = MakeBundle();
        var framework = Path.Combine(source, "Contents", "Frameworks", "Versioned.framework");
        Copy("libf.dylib", Path.Combine(framework, "Versions", "A", "Versioned"));
        Write(Path.Combine(framework, "Versions", "A", "Resources", "Info.plist"), InfoPlist("Versioned", "com.solid.versioned"));
        string[] links = ["Versions/Current", "Versioned", "Resources"];
        string[] targets = ["A", "Versions/Current/Versioned", "Versions/Current/Resources"];
        // Creates the versioned layout: Versions/Current points at A, and the top-level binary and
        // Resources point through Current.
        for (int i = 0; i < links.Length; i++) File.CreateSymbolicLink(Path.Combine(framework, links[i]), targets[i]);
        var target = Path.Combine(Path.GetDirectoryName(source)!, "Signed.app");
        Sign(source, target, true);

        framework = Path.Combine(target, "Contents", "Frameworks", "Versioned.framework");
        // LinkTarget reads each link without following it, so the signed copy must keep the same
        // relative link targets.
        Assert.Equal(targets, links.Select(l => new FileInfo(Path.Combine(framework, l)).LinkTarget));
        var version = Path.Combine(framework, "Versions", "A");
        // The sealed folder is Versions/A, which holds the real binary and Resources.
        CheckCodeResources(version, Path.Combine(version, "Versioned"));
        Assert.Equal("com.solid.versioned", MachOFixtures.Verify(Path.Combine(version, "Versioned")).Single().Identifier);
        var contents = Path.Combine(target, "Contents");
        // The outer bundle seals the versioned framework as signed code, through a cdhash entry.
        Assert.True(((Dictionary<string, object>)CheckCodeResources(contents, Path.Combine(contents, "MacOS", "Test"))["Frameworks/Versioned.framework"]).ContainsKey("cdhash"));
    }

    [Fact]
    public void BundleSignedWithoutDeepCanBeSignedAgain()
    {
        var source = MakeBundle();
        var first = Path.Combine(Path.GetDirectoryName(source)!, "First.app");
        var second = Path.Combine(Path.GetDirectoryName(source)!, "Second.app");
        // The second run takes the first run's signed output as its source, so the signer has to
        // sign over an existing signature.
        Sign(source, first, false);
        Sign(first, second, false);

        // Signing writes only to the target, so the source bundle gets no CodeResources.
        Assert.False(File.Exists(Path.Combine(source, "Contents", "_CodeSignature", "CodeResources")));
        var contents = Path.Combine(second, "Contents");
        // CheckCodeResources leaves the helper out of the expected keys because its executable is
        // unsigned, and the assert below states this directly.
        var files2 = CheckCodeResources(contents, Path.Combine(contents, "MacOS", "Test"));
        CheckExecutable(contents, Path.Combine(contents, "MacOS", "Test"), "com.solid.test");
        // nested code is left as it was: the unsigned helper is not sealed
        Assert.DoesNotContain("Library/LoginItems/Helper.app", files2.Keys);
    }
}
