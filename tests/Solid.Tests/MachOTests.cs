/*
 * Builds small Mach-O fixtures once per test run, then checks that files signed through the signer
 * console hold a valid embedded signature for each architecture. Verify splits a fat file into
 * slices using its header and hands each slice to VerifySlice. VerifySlice finds the code
 * signature load command, walks the superblob, recomputes every page hash, collects the special
 * slots, and verifies the CMS blob with openssl against the test CA. The tests copy a fixture
 * before signing it, so the shared fixture folder stays unchanged across tests.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Solid.MachO;
using Xunit;

namespace Solid.Tests;

/// <summary>
/// Mach-O files built on this machine with llvm-mc and ld64.lld (a thin arm64 and x86_64 executable, an arm64 dylib,
/// and a fat file of the two executables), and a check of the signatures written into them.
/// </summary>
public static class MachOFixtures
{
    /// <summary>
    /// Lazy runs Build only on first use and gives every later caller the same folder.
    /// </summary>
    static readonly Lazy<string> dir = new(Build);

    public static string Dir => dir.Value;

    /// <summary>A fresh copy of a fixture ("arm", "x86", "libf.dylib", "fat") in a new temp folder.</summary>
    public static string Copy(string name)
    {
        // Each call gets its own temp folder, so signing a copy never touches the fixture or
        // another test's copy.
        var target = Path.Combine(Directory.CreateTempSubdirectory("macho").FullName, name);
        File.Copy(Path.Combine(Dir, name), target);
        return target;
    }

    static string Build()
    {
        var dir = Directory.CreateTempSubdirectory("machofix").FullName;
        string P(string name) => Path.Combine(dir, name);
        File.WriteAllText(P("arm.s"), ".section __TEXT,__text\n.globl _main\n_main:\n  mov x0, #0\n  ret\n");
        File.WriteAllText(P("x86.s"), ".section __TEXT,__text\n.globl _main\n_main:\n  xorl %eax, %eax\n  retq\n");
        File.WriteAllText(P("lib.s"), ".section __TEXT,__text\n.globl _f\n_f:\n  ret\n");
        Tool.Check("llvm-mc-14", "-triple=arm64-apple-macos11", "-filetype=obj", P("arm.s"), "-o", P("arm.o"));
        Tool.Check("llvm-mc-14", "-triple=x86_64-apple-macos11", "-filetype=obj", P("x86.s"), "-o", P("x86.o"));
        Tool.Check("llvm-mc-14", "-triple=arm64-apple-macos11", "-filetype=obj", P("lib.s"), "-o", P("lib.o"));
        Tool.Check("ld64.lld-14", "-arch", "arm64", "-platform_version", "macos", "11.0", "11.0", "-o", P("arm"), P("arm.o"));
        Tool.Check("ld64.lld-14", "-arch", "x86_64", "-platform_version", "macos", "11.0", "11.0", "-o", P("x86"), P("x86.o"));
        Tool.Check("ld64.lld-14", "-arch", "arm64", "-platform_version", "macos", "11.0", "11.0", "-dylib", "-install_name", "@rpath/libf.dylib", "-o", P("libf.dylib"), P("lib.o"));
        Tool.Check("llvm-lipo-14", "-create", P("arm"), P("x86"), "-output", P("fat"));
        return dir;
    }

    /// <summary>What one slice's embedded signature holds, after its page hashes and CMS signature were checked.</summary>
    public record Signature(string Identifier, uint Flags, string? TeamId, int CodeDirectories, Dictionary<int, byte[]> SpecialSlots,
        Dictionary<uint, byte[]> Blobs, CmsSignedData Cms);

    /// <summary>Checks every slice of a signed file: page hashes against the file, the CMS over the code directory (openssl).</summary>
    public static List<Signature> Verify(string path, bool checkCms = true)
    {
        var file = File.ReadAllBytes(path);
        var slices = new List<byte[]>();
        // With the fat magic, the big-endian word at offset 4 is the slice count and 20-byte
        // entries start at offset 8, with a slice's offset at +8 and its size at +12; for slice 1
        // these are read at 36 and 40.
        if (BinaryPrimitives.ReadUInt32BigEndian(file) == 0xcafebabe)
        {
            Assert.Contains("Architectures in the fat file", Tool.Check("llvm-lipo-14", "-info", path));
            for (int i = 0, n = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(4)); i < n; i++)
            {
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(8 + i * 20 + 8));
                var size = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(8 + i * 20 + 12));
                slices.Add(file.AsSpan(offset, size).ToArray());
            }
        }
        else slices.Add(file);
        // Splitting otool's output on LC_CODE_SIGNATURE gives one more piece than there are
        // matches, so each slice must carry exactly one such command.
        Assert.Equal(slices.Count, Tool.Check("llvm-otool-14", "-l", path).Split("LC_CODE_SIGNATURE").Length - 1);
        return slices.Select(s => VerifySlice(s, checkCms)).ToList();
    }

    static uint U32(byte[] data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));

    static Signature VerifySlice(byte[] slice, bool checkCms)
    {
        // The 0xfeedfacf header is 32 bytes; any other value is read as the 28-byte form. The load
        // command count sits at offset 16 in both.
        int headerSize = BinaryPrimitives.ReadUInt32LittleEndian(slice) == 0xfeedfacf ? 32 : 28;
        int commands = (int)BinaryPrimitives.ReadUInt32LittleEndian(slice.AsSpan(16)), at = headerSize, dataOffset = 0, dataSize = 0;
        for (int i = 0; i < commands; i++)
        {
            // Each command starts with its type and its size; a type 0x1d command gives the
            // signature's data offset at +8 and its size at +12. The last such command wins.
            if (BinaryPrimitives.ReadUInt32LittleEndian(slice.AsSpan(at)) == 0x1d)
            {
                dataOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(slice.AsSpan(at + 8));
                dataSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(slice.AsSpan(at + 12));
            }
            at += (int)BinaryPrimitives.ReadUInt32LittleEndian(slice.AsSpan(at + 4));
        }
        Assert.True(dataOffset > 0 && dataOffset + dataSize <= slice.Length);

        var super = slice.AsSpan(dataOffset, dataSize).ToArray();
        Assert.Equal(0xfade0cc0u, U32(super, 0));
        var blobs = new Dictionary<uint, byte[]>();
        int codeDirectories = 0;
        // The superblob's count is at offset 8, then (type, offset) pairs of 8 bytes each start at
        // offset 12. A blob's length is at its offset +4, so each blob is copied whole, header
        // included.
        for (int i = 0; i < (int)U32(super, 8); i++)
        {
            uint type = U32(super, 12 + i * 8), offset = U32(super, 16 + i * 8);
            var blob = super.AsSpan((int)offset, (int)U32(super, (int)offset + 4)).ToArray();
            if (U32(blob, 0) == 0xfade0c02) codeDirectories++;
            blobs[type] = blob;
        }

        // Type 0 is the code directory. Its header fields are read as big-endian words at 12
        // through 32, with the hash size, hash type and log2 page size as single bytes at 36, 37
        // and 39.
        var cd = blobs[0];
        uint flags = U32(cd, 12), hashOffset = U32(cd, 16), identOffset = U32(cd, 20), special = U32(cd, 24), slots = U32(cd, 28), limit = U32(cd, 32);
        int hashSize = cd[36], pageSize = 1 << cd[39];
        Assert.Equal(2, cd[37]); // SHA-256
        // The code limit must end exactly where the signature data starts, so every byte before it
        // is hashed.
        Assert.Equal((uint)dataOffset, limit);
        // Slots are the limit rounded up to whole pages: a limit of 16640 with 4096-byte pages
        // needs 5 slots, and the last page hashes only 256 bytes.
        Assert.Equal((limit + pageSize - 1) / pageSize, (long)slots);
        for (int page = 0; page < slots; page++)
        {
            var start = page * pageSize;
            var expected = SHA256.HashData(slice.AsSpan(start, (int)Math.Min(pageSize, limit - start)));
            Assert.Equal(expected, cd.AsSpan((int)hashOffset + page * hashSize, hashSize).ToArray());
        }
        var specialSlots = new Dictionary<int, byte[]>();
        // Special slot n sits n hashes before hashOffset, so with 32-byte hashes slot 2 starts 64
        // bytes before the first page hash.
        for (int n = 1; n <= special; n++) specialSlots[n] = cd.AsSpan((int)hashOffset - n * hashSize, hashSize).ToArray();
        // Reads a zero-terminated ASCII string from the code directory.
        string Text(uint offset) => Encoding.ASCII.GetString(cd, (int)offset, Array.IndexOf(cd, (byte)0, (int)offset) - (int)offset);
        // The team id offset at 48 is only read when the code directory version is at least
        // 0x20200; otherwise it stays 0 and TeamId is null.
        var teamOffset = U32(cd, 8) >= 0x20200 ? U32(cd, 48) : 0;

        // Without the CMS check the record carries a null TeamId and a null Cms, so callers
        // passing false must not read those fields.
        if (!checkCms) return new Signature(Text(identOffset), flags, null, codeDirectories, specialSlots, blobs, null!);
        var dir = Directory.CreateTempSubdirectory("cms").FullName;
        File.WriteAllBytes(Path.Combine(dir, "cd.bin"), cd);
        // The CMS blob's first 8 bytes are its magic and length; the rest is the DER CMS, checked
        // as a detached signature over the code directory bytes.
        var cms = blobs[0x10000].AsSpan(8).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "cms.der"), cms);
        var verify = Tool.Run("openssl", "cms", "-verify", "-inform", "DER", "-in", Path.Combine(dir, "cms.der"), "-binary",
            "-content", Path.Combine(dir, "cd.bin"), "-CAfile", SigningStandIns.Pki("ca.pem"), "-purpose", "any", "-out", Path.Combine(dir, "out"));
        Assert.True(verify.ExitCode == 0, verify.Output);

        return new Signature(Text(identOffset), flags, teamOffset > 0 ? Text(teamOffset) : null, codeDirectories, specialSlots, blobs, new CmsSignedData(cms));
    }
}

/// <summary>Signing standalone Mach-O files through the signer console (issues 13 and 18, 005 Solid.MachO).</summary>
public class MachOTests
{
    public MachOTests() => SigningStandIns.UseLog();

    // through the signer console's Mach-O branch
    static List<MachOFixtures.Signature> Sign(string source, string target, string pfx = "codesign.pfx", Uri? timestamp = null, byte[]? entitlements = null)
    {
        // Signs through AppBundleTests.Sign, then checks every slice of the result, CMS included.
        AppBundleTests.Sign(source, target, false, timestamp, entitlements, pfx);
        return MachOFixtures.Verify(target);
    }

    const string Entitlements = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n" +
        "\t<key>com.apple.security.cs.allow-jit</key>\n\t<true/>\n\t<key>get-task-allow</key>\n\t<true/>\n</dict>\n</plist>\n";

    [Fact]
    public void ThinFatAndDylibFilesSignWithTheTestPki()
    {
        // The fat fixture holds two slices and the others one. Every slice must name the file
        // without extension, so "libf.dylib" gives "libf".
        foreach (var name in new[] { "arm", "x86", "libf.dylib", "fat" })
        {
            var source = MachOFixtures.Copy(name);
            var signatures = Sign(source, source + ".signed");
            Assert.Equal(name == "fat" ? 2 : 1, signatures.Count);
            foreach (var signature in signatures)
            {
                Assert.Equal(Path.GetFileNameWithoutExtension(name), signature.Identifier);
                Assert.Equal("ABCDE12345", signature.TeamId);
                Assert.Equal(0x10000u, signature.Flags & 0x10000u); // hardened runtime with a team certificate
                Assert.Equal(1, signature.CodeDirectories);
                // Special slot 2 must equal the SHA-256 of the whole type-2 blob as it is stored.
                Assert.Equal(SHA256.HashData(signature.Blobs[2]), signature.SpecialSlots[2]); // requirements in slot 2
            }
        }
    }

    [Fact]
    public void TimestampAndEntitlementsAreEmbedded()
    {
        var source = MachOFixtures.Copy("arm");
        var entitlements = Encoding.UTF8.GetBytes(Entitlements);
        var signature = Sign(source, source + ".signed", timestamp: new Uri(SigningStandIns.TsaUrl), entitlements: entitlements).Single();

        // The timestamp token sits among the unsigned attributes of the single signer.
        var signer = signature.Cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        Assert.NotNull(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);

        // team certificate: hardened runtime, DER entitlements only, in slot 7
        Assert.False(signature.Blobs.ContainsKey(5));
        Assert.Equal(0xfade7172u, BinaryPrimitives.ReadUInt32BigEndian(signature.Blobs[7]));
        Assert.Equal(SHA256.HashData(signature.Blobs[7]), signature.SpecialSlots[7]);
        Assert.Contains("get-task-allow", Encoding.UTF8.GetString(signature.Blobs[7]));
        // The code directory holds execution segment flags as a 64-bit big-endian value at byte
        // 80; 0x11 is 0x10 combined with 0x01.
        var execSegFlags = BinaryPrimitives.ReadUInt64BigEndian(signature.Blobs[0].AsSpan(80));
        Assert.Equal(0x11ul, execSegFlags); // main binary, get-task-allow
    }

    [Fact]
    public void SigningASignedFileAgainGivesOneValidSignature()
    {
        var source = MachOFixtures.Copy("fat");
        var entitlements = Encoding.UTF8.GetBytes(Entitlements);
        // The first signing with the team certificate gives the baseline size for the re-signed
        // file.
        Sign(source, source + ".1");
        var first = new FileInfo(source + ".1").Length;

        // again with a certificate without team id: a self-signed requirement and both entitlement forms
        var signatures = Sign(source + ".1", source + ".2", "codesign-plain.pfx", null, entitlements);
        foreach (var signature in signatures)
        {
            // A single code directory per slice shows the earlier signature was replaced rather
            // than kept alongside the new one.
            Assert.Equal(1, signature.CodeDirectories);
            Assert.Null(signature.TeamId);
            Assert.Equal(SHA256.HashData(signature.Blobs[5]), signature.SpecialSlots[5]);
            Assert.Equal(SHA256.HashData(signature.Blobs[7]), signature.SpecialSlots[7]);
            Assert.Contains("get-task-allow", Encoding.UTF8.GetString(signature.Blobs[5]));
        }
        // A file size within 8192 bytes of the first signed file shows the old signature space was
        // not simply added to.
        Assert.True(Math.Abs(new FileInfo(source + ".2").Length - first) < 8192);

        // a requirement as Apple's tools write it (a certificate field matched against a value, Apple's anchor) reads and writes back
        var requirement = new MemoryStream();
        var writer = new BinaryWriter(requirement);
        // BinaryWriter writes little-endian, so each word is byte-reversed to store it big-endian.
        void Word(uint value) => writer.Write(BinaryPrimitives.ReverseEndianness(value));
        // Data is a length word, the bytes, then zero padding to a 4-byte boundary: 10 bytes get 2
        // padding bytes, "1" gets 3, and the 12-byte "com.apple.ls" gets none.
        void Data(byte[] data) { Word((uint)data.Length); writer.Write(data); writer.Write(new byte[(4 - data.Length % 4) % 4]); }
        Word(1); Word(6); Word(6); Word(14); Word(0); Data(Convert.FromHexString("2a864886f76364060109")); Word(1); Data("1"u8.ToArray());
        Word(2); Data("com.apple.ls"u8.ToArray()); Word(3);
        var blob = new RequirementBlob(new Blob(0xfade0c00) { Data = requirement.ToArray() });
        Assert.Equal("1", blob.Expression.Operand1!.Operand1!.ValueString);
        Assert.Equal("identifier \"com.apple.ls\"", blob.Expression.Operand1.Operand2!.ToString());
        Assert.Equal("anchor apple", blob.Expression.Operand2!.ToString());
        // Calculate rebuilds Data from the parsed expression, which must reproduce the hand-built
        // bytes exactly.
        blob.Calculate();
        Assert.Equal(requirement.ToArray(), blob.Data);
    }

    [Fact]
    public void OnlyMachOAndFatMagicIsTakenAsMachO()
    {
        var dir = Directory.CreateTempSubdirectory("macho").FullName;
        var text = Path.Combine(dir, "text");
        File.WriteAllText(text, "plain text, not a binary");
        var javaClass = Path.Combine(dir, "A.class");
        // These bytes begin with the same four bytes as a fat file, yet IsValid must refuse them,
        // so that word alone is not enough.
        File.WriteAllBytes(javaClass, new byte[] { 0xca, 0xfe, 0xba, 0xbe, 0x00, 0x00, 0x00, 0x41, 0, 0 });

        Assert.False(Solid.MachO.MachO.IsValid(text));
        Assert.False(Solid.MachO.MachO.IsValid(javaClass));
        // A directory path gives false rather than an exception.
        Assert.False(Solid.MachO.MachO.IsValid(dir));
        Assert.True(Solid.MachO.MachO.IsValid(Path.Combine(MachOFixtures.Dir, "fat")));
        Assert.Throws<InvalidDataException>(() => new Universal().Load(text));
    }
}
