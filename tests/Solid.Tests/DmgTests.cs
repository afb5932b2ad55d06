/*
 * Builds a source tree on disk and runs the DMG console to create, extract, convert and sign
 * images. The results are checked with outside tools and with an HFS+ catalog reader of its own.
 * Create also saves the raw volume as out.hfs, which later tests use as the reference. 7zz and
 * dmg2img must read the image, extraction must give back the source tree, and CatalogTree parses
 * out.hfs from its bytes to check the B-tree. CheckSignature parses the koly trailer and the
 * embedded signature by hand and has openssl verify the CMS.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Solid.Tests;

/// <summary>The DMG tool (013) on Solid.DMG (014): create, extract, raw HFS+ and sign (issues 16, 17).</summary>
public class DmgTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test works in its own temp folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("dmg").FullName;

    string At(string name) => Path.Combine(dir, name);

    /// <summary>Nested folders, an empty file, symlinks (to a file, to a folder, dangling), an .app-like tree with a framework's Versions/Current link, a background picture, and optionally many files.</summary>
    string MakeSource(int manyFiles = 0)
    {
        var src = Directory.CreateDirectory(At("src")).FullName;
        Directory.CreateDirectory(Path.Combine(src, "Test.app/Contents/MacOS"));
        Directory.CreateDirectory(Path.Combine(src, "Test.app/Contents/Frameworks/F.framework/Versions/A"));
        Directory.CreateDirectory(Path.Combine(src, "docs/deeper/deepest"));
        File.WriteAllText(Path.Combine(src, "Test.app/Contents/Info.plist"), "<plist version=\"1.0\"><dict/></plist>");
        // 70000 bytes of a repeating pattern, i × 7 cut to a byte.
        File.WriteAllBytes(Path.Combine(src, "Test.app/Contents/MacOS/Test"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
        File.WriteAllText(Path.Combine(src, "Test.app/Contents/Frameworks/F.framework/Versions/A/F"), "framework");
        File.CreateSymbolicLink(Path.Combine(src, "Test.app/Contents/Frameworks/F.framework/Versions/Current"), "A");
        File.CreateSymbolicLink(Path.Combine(src, "Test.app/Contents/Frameworks/F.framework/F"), "Versions/Current/F");
        File.WriteAllBytes(Path.Combine(src, "docs/deeper/deepest/random.bin"), RandomBytes(1500000)); // more than one 1 MiB chunk
        File.WriteAllText(Path.Combine(src, "docs/readme.txt"), "read me");
        File.WriteAllBytes(Path.Combine(src, "empty"), []);
        // A link to a folder; AssertSameTree compares its target text and does not descend through
        // it.
        File.CreateSymbolicLink(Path.Combine(src, "docs-link"), "docs");
        // A dangling link must survive create and extract with its target text unchanged.
        File.CreateSymbolicLink(Path.Combine(src, "dangling"), "nowhere/at/all");
        File.WriteAllBytes(Path.Combine(src, "background.png"), RandomBytes(3000));
        if (manyFiles > 0)
        {
            var many = Directory.CreateDirectory(Path.Combine(src, "many")).FullName;
            // The names contain spaces, and each file holds its own number.
            for (int i = 0; i < manyFiles; i++) File.WriteAllText(Path.Combine(many, $"file number {i}.txt"), i.ToString());
        }
        return src;
    }

    static byte[] RandomBytes(int count)
    {
        var data = new byte[count];
        // Seeding with the count makes the bytes identical on every run for a given size.
        new Random(count).NextBytes(data);
        return data;
    }

    /// <summary>Asserts that the tree at actual is the tree at expected (names, bytes, symlink targets); names in extra may only be in actual.</summary>
    static void AssertSameTree(string expected, string actual, params string[] extra)
    {
        var names = Directory.GetFileSystemEntries(expected).Select(Path.GetFileName).Order().ToList();
        // Names in extra are ignored only at this top level, because recursive calls pass none.
        var actualNames = Directory.GetFileSystemEntries(actual).Select(Path.GetFileName).Where(n => !extra.Contains(n)).Order().ToList();
        Assert.Equal(names, actualNames);
        foreach (var name in names)
        {
            var e = new FileInfo(Path.Combine(expected, name!));
            var a = new FileInfo(Path.Combine(actual, name!));
            // Links are checked first, by target text, so a link to a folder is never followed
            // into.
            if (e.LinkTarget != null) Assert.Equal(e.LinkTarget, a.LinkTarget);
            else if (e.Attributes.HasFlag(FileAttributes.Directory)) AssertSameTree(e.FullName, a.FullName);
            else Assert.True(File.ReadAllBytes(e.FullName).SequenceEqual(File.ReadAllBytes(a.FullName)), a.FullName);
        }
    }

    /// <summary>
    /// The console runs in the temp folder, so relative names such as out.dmg and out.hfs resolve
    /// there.
    /// </summary>
    StandIns.Result Dmg(params string[] args) => StandIns.Run("Solid.DMG.ConsoleApp", args, workDir: dir);

    void Check(StandIns.Result result) => Assert.True(result.ExitCode == 0, result.Output);

    /// <summary>The create job with the Finder layout options; also writes out.hfs.</summary>
    void Create(string source, string target = "out.dmg") => Check(Dmg("--source=" + source, "--target=" + target, "--volume=Vol", "--savehfs", "--appalias",
        "--iconpos=140,200", "--windowrect=100,120,640,480", "--backgroundimage=background.png"));

    /// <summary>
    /// Big-endian 16-bit encoding: BE16(120, 100) gives 00 78 00 64, and any bits above 16 are
    /// dropped.
    /// </summary>
    static byte[] BE16(params int[] values) => values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
    /// <summary>
    /// Big-endian 32-bit encoding: BE32(16) gives 00 00 00 10.
    /// </summary>
    static byte[] BE32(params int[] values) => values.SelectMany(v => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToArray();
    static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void CreateGivesAnImageThat7ZipAndDmg2ImgReadBackWithTheFinderLayout()
    {
        var src = MakeSource();
        Create(src);

        Assert.Contains("Everything is Ok", Tool.Check("7zz", "t", At("out.dmg")));
        Tool.Check("7zz", "x", "-o" + At("x"), At("out.dmg"));
        // The extracted volume folder takes its name from --volume=Vol and also holds a .DS_Store
        // and the Applications link from --appalias.
        AssertSameTree(src, At("x/Vol"), ".DS_Store", "Applications");
        Assert.EndsWith("/Applications", new FileInfo(At("x/Vol/Applications")).LinkTarget);

        Tool.Check("dmg2img", At("out.dmg"), At("out.img"));
        // The partition that dmg2img decompresses must equal, byte for byte, the raw volume that
        // Create saved.
        Assert.True(File.ReadAllBytes(At("out.img")).SequenceEqual(File.ReadAllBytes(At("out.hfs"))));

        // .DS_Store: window at x=100, y=120 of 640x480 (top, left, bottom, right), the first .app's icon at 140,200, the background picture
        var ds = File.ReadAllBytes(At("x/Vol/.DS_Store"));
        // The .DS_Store must hold Bud1 at byte 4.
        Assert.Equal("Bud1", Encoding.ASCII.GetString(ds, 4, 4));
        // --windowrect=100,120,640,480 is x, y, width and height. It is stored as top 120, left
        // 100, bottom 120 + 480 = 600 and right 100 + 640 = 740, in a 16-byte blob.
        Assert.True(ds.AsSpan().IndexOf(Concat(Encoding.ASCII.GetBytes("fwi0blob"), BE32(16), BE16(120, 100, 600, 740))) > 0, "fwi0");
        // The icon position record follows the name Test.app in UTF-16 big endian, with 140 and
        // 200 as its first two 32-bit values.
        Assert.True(ds.AsSpan().IndexOf(Concat(Encoding.BigEndianUnicode.GetBytes("Test.app"), Encoding.ASCII.GetBytes("Ilocblob"), BE32(16), BE32(140, 200))) > 0, "Iloc");
        // The background record is a 12-byte blob that begins with PctB.
        Assert.True(ds.AsSpan().IndexOf(Concat(Encoding.ASCII.GetBytes("BKGDblob"), BE32(12), Encoding.ASCII.GetBytes("PctB"))) > 0, "BKGD");
        // The picture is referenced by an alias that contains its file name in UTF-16.
        Assert.True(ds.AsSpan().IndexOf(Encoding.BigEndianUnicode.GetBytes("background.png")) > 0, "pict alias");
    }

    [Fact]
    public void ExtractGivesBackTheTree()
    {
        // 45 more files fill the catalog's nodes exactly (no free node), where reading once went one node too far
        var src = MakeSource(45);
        Create(src);
        // Zero free nodes, read by CatalogTree straight from the volume bytes, shows the catalog
        // is exactly full.
        Assert.Equal(0u, CatalogTree.Read(File.ReadAllBytes(At("out.hfs"))).FreeNodes);

        // A plain folder target gets the extracted tree.
        Check(Dmg("--source=out.dmg", "--target=x"));
        AssertSameTree(src, At("x"), ".DS_Store", "Applications");
    }

    [Fact]
    public void ExtractToHfsGivesTheRawVolume()
    {
        Create(MakeSource());
        Check(Dmg("--source=out.dmg", "--target=raw.hfs"));
        // A .hfs target gets the raw volume, equal byte for byte to out.hfs.
        Assert.True(File.ReadAllBytes(At("raw.hfs")).SequenceEqual(File.ReadAllBytes(At("out.hfs"))));

        // the same image with no CFName in its partition entry: the Name (after Data) names the partition
        var data = File.ReadAllBytes(At("out.dmg"));
        // The koly trailer is the last 512 bytes of the image.
        var koly = data.AsSpan(data.Length - 512).ToArray();
        // Bytes 216 and 224 of the trailer hold the XML plist's offset and length as big-endian
        // 64-bit values.
        var (xmlOffset, xmlLength) = ((int)BinaryPrimitives.ReadUInt64BigEndian(koly.AsSpan(216)), (int)BinaryPrimitives.ReadUInt64BigEndian(koly.AsSpan(224)));
        // Removes every CFName key together with its string and the whitespace before it.
        var xml = Encoding.UTF8.GetBytes(System.Text.RegularExpressions.Regex.Replace(Encoding.UTF8.GetString(data, xmlOffset, xmlLength), @"\s*<key>CFName</key>\s*<string>[^<]*</string>", ""));
        // Only the length changes, because the XML keeps its offset.
        BinaryPrimitives.WriteUInt64BigEndian(koly.AsSpan(224), (ulong)xml.Length);
        // The new image is the bytes before the XML, the shortened XML, then the trailer. Anything
        // between the old XML's end and the trailer is left out.
        File.WriteAllBytes(At("nocfname.dmg"), Concat(data[..xmlOffset], xml, koly));
        Check(Dmg("--source=nocfname.dmg", "--target=nocfname.hfs"));
        // Without CFName, the console must still find the partition and give the same raw volume.
        Assert.True(File.ReadAllBytes(At("nocfname.hfs")).SequenceEqual(File.ReadAllBytes(At("out.hfs"))));
    }

    [Fact]
    public void ThousandsOfFilesGiveACatalogWhoseRootFindsEveryRecord()
    {
        var src = MakeSource(2500);
        Create(src);

        var tree = CatalogTree.Read(File.ReadAllBytes(At("out.hfs")));
        // A depth of at least 3 means index nodes sit at two or more levels above the leaves.
        Assert.True(tree.Depth >= 3);
        var leafKeys = tree.LeafKeys();
        // Each file has a catalog record and a thread record, so the 2500 files alone give 5000
        // leaf records.
        Assert.True(leafKeys.Count > 5000);
        // Leaf records read along the chain must already be in KeyOrder.
        Assert.Equal(leafKeys.Select(k => k.Key).ToList(), leafKeys.Select(k => k.Key).Order(CatalogTree.KeyOrder).ToList());
        // For every key, a lookup from the root must reach the leaf node in which the chain found
        // it.
        Assert.All(leafKeys, k => Assert.Equal(k.Node, tree.Find(k.Key)));

        Tool.Check("7zz", "x", "-o" + At("x"), At("out.dmg"));
        AssertSameTree(src, At("x/Vol"), ".DS_Store", "Applications");
    }

    /// <summary>Checks the signature that the koly trailer points at: the code directory's hashes and the CMS (with the test CA); returns the CMS as openssl prints it.</summary>
    internal static string CheckSignature(string dir, string image, string ident)
    {
        // This local At shadows the instance one and uses the dir parameter, because the method is
        // static.
        string At(string name) => Path.Combine(dir, name);
        var data = File.ReadAllBytes(At(image));
        var koly = data.AsSpan(data.Length - 512);
        Assert.Equal("koly", Encoding.ASCII.GetString(koly[..4]));
        // The XML ends at its offset plus its length, read from bytes 216 and 224 of the trailer.
        var xmlEnd = (long)(BinaryPrimitives.ReadUInt64BigEndian(koly[216..]) + BinaryPrimitives.ReadUInt64BigEndian(koly[224..]));
        var (offset, length) = ((int)BinaryPrimitives.ReadUInt64BigEndian(koly[296..]), (int)BinaryPrimitives.ReadUInt64BigEndian(koly[304..]));
        // The signature, at the offset and length stored at bytes 296 and 304, must start right
        // after the XML and end right before the trailer.
        Assert.Equal((xmlEnd, data.Length - 512), ((long)offset, offset + length));

        var signature = data.AsMemory(offset, length);
        Assert.Equal(0xfade0cc0u, BinaryPrimitives.ReadUInt32BigEndian(signature.Span));
        byte[] Blob(uint slot)
        {
            // The entry count sits at byte 8. Entry i holds its slot type at 12 + 8i and its blob
            // offset at 16 + 8i.
            for (int i = 0; i < BinaryPrimitives.ReadUInt32BigEndian(signature.Span[8..]); i++)
                if (BinaryPrimitives.ReadUInt32BigEndian(signature.Span[(12 + 8 * i)..]) == slot)
                {
                    var blob = signature.Span[(int)BinaryPrimitives.ReadUInt32BigEndian(signature.Span[(16 + 8 * i)..])..];
                    // A blob's length sits 4 bytes into it, so the returned array is exactly one
                    // blob.
                    return blob[..(int)BinaryPrimitives.ReadUInt32BigEndian(blob[4..])].ToArray();
                }
            // A missing slot throws, which fails the test.
            throw new InvalidDataException("no blob in slot " + slot);
        }

        // code directory: one SHA-256 of everything before the signature, special slot 6 = the koly without the signature fields
        var cd = Blob(0);
        Assert.Equal(0xfade0c02u, BinaryPrimitives.ReadUInt32BigEndian(cd));
        // Offsets 16 and 20 of the code directory give where its hashes and its identifier start.
        var hashOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(cd.AsSpan(16));
        var identOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(cd.AsSpan(20));
        // The identifier is a zero-terminated ASCII string and must equal ident.
        Assert.Equal(ident, Encoding.ASCII.GetString(cd, identOffset, Array.IndexOf(cd, (byte)0, identOffset) - identOffset));
        // The values asserted here are one code slot, a code limit equal to the signature offset,
        // and zero at byte 39.
        Assert.Equal((1u, (uint)offset, (byte)0), (BinaryPrimitives.ReadUInt32BigEndian(cd.AsSpan(28)), BinaryPrimitives.ReadUInt32BigEndian(cd.AsSpan(32)), cd[39]));
        Assert.Equal(SHA256.HashData(data.AsSpan(0, offset)), cd.AsSpan(hashOffset, 32).ToArray());
        var trailer = koly.ToArray();
        // Zeroes the 16 bytes at 296, the signature's offset and length, before hashing the
        // trailer.
        Array.Clear(trailer, 296, 16);
        // Special slot hashes are stored before the code hashes, 32 bytes each, so slot 6 starts 6
        // × 32 = 192 bytes before hashOffset.
        Assert.Equal(SHA256.HashData(trailer), cd.AsSpan(hashOffset - 6 * 32, 32).ToArray());

        File.WriteAllBytes(At("cd.bin"), cd);
        // The CMS is in slot 0x10000. Its 8-byte blob header, which includes the length read at
        // byte 4, is stripped to leave DER.
        File.WriteAllBytes(At("cms.der"), Blob(0x10000)[8..]);
        // openssl verifies the detached CMS over the code directory bytes against the test CA,
        // with -purpose any so that any certificate purpose is accepted.
        Tool.Check("openssl", "cms", "-verify", "-inform", "DER", "-in", At("cms.der"), "-binary", "-content", At("cd.bin"),
            "-CAfile", SigningStandIns.Pki("ca.pem"), "-purpose", "any", "-out", At("cd.out"));
        // The printed CMS is returned so that callers can look for attributes in its text.
        return Tool.Check("openssl", "cms", "-cmsout", "-print", "-inform", "DER", "-in", At("cms.der"));
    }

    [Fact]
    public void SignEmbedsAVerifiableSignatureWithTimestampAndDataStoreAndResigningInPlaceKeepsOne()
    {
        Create(MakeSource());
        string pfx = "--pkcs12=" + SigningStandIns.Pki("codesign.pfx"), password = "--password=" + SigningStandIns.Password;

        Check(Dmg("--source=out.dmg", "--target=signed.dmg", pfx, password, "--timestamp=" + SigningStandIns.TsaUrl, "--datastore"));
        Assert.Contains("Everything is Ok", Tool.Check("7zz", "t", At("signed.dmg")));
        var cms = CheckSignature(dir, "signed.dmg", "signed");
        Assert.Contains("id-smime-aa-timeStampToken", cms);
        // With --datastore, the printed CMS contains SSNDS3.
        Assert.Contains("SSNDS3", cms);

        // in place, twice: the earlier signature is replaced, not signed over
        Check(Dmg("--source=signed.dmg", pfx, password));
        Check(Dmg("--source=signed.dmg", pfx, password));
        cms = CheckSignature(dir, "signed.dmg", "signed");
        // The in-place runs had no timestamp, so the missing token shows that the surviving
        // signature is a new one.
        Assert.DoesNotContain("id-smime-aa-timeStampToken", cms);
        Assert.Contains("Everything is Ok", Tool.Check("7zz", "t", At("signed.dmg")));

        // A wrong password must end in failure with the PKCS #12 load error.
        var wrong = Dmg("--source=out.dmg", pfx, "--password=wrong");
        Assert.NotEqual(0, wrong.ExitCode);
        Assert.Contains("Unable to load pkcs #12 file", wrong.Output);
    }

    [Fact]
    public void TokenWithoutTheDmgScopeIsRefused()
    {
        // A minted token whose scope lacks execute:dmg-console.
        var result = StandIns.Run("Solid.DMG.ConsoleApp", ["--source=" + MakeSource(), "--target=out.dmg"],
            token: StandIns.AxisStub.MintToken("scope=axis/dev"), workDir: dir);
        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("Missing scope (execute:dmg-console)", result.Output);
        // The refusal happens before any output is written.
        Assert.False(File.Exists(At("out.dmg")));
    }

    /// <summary>The catalog B-tree of a raw HFS+ volume, read independently of Solid.DMG.</summary>
    class CatalogTree
    {
        /// <summary>
        /// Holds the catalog file's bytes once Read has filled it.
        /// </summary>
        byte[] data = [];
        int nodeSize;
        public uint Root, FreeNodes;
        public int Depth;

        /// <summary>
        /// Keys compare by parent id first, then ordinally by name after lower-casing.
        /// </summary>
        public static readonly Comparer<(uint Parent, string Name)> KeyOrder = Comparer<(uint Parent, string Name)>.Create((a, b) =>
            a.Parent != b.Parent ? a.Parent.CompareTo(b.Parent) : string.CompareOrdinal(a.Name.ToLowerInvariant(), b.Name.ToLowerInvariant()));

        public static CatalogTree Read(byte[] volume)
        {
            // The volume header starts at byte 1024, and byte 40 of it holds the allocation block
            // size.
            var header = volume.AsSpan(1024);
            uint blockSize = BinaryPrimitives.ReadUInt32BigEndian(header[40..]);
            // The catalog fork starts at 272 with its 64-bit logical size. Eight extents follow
            // from byte 16, each a start block and a block count.
            var fork = header[272..];
            var data = new List<byte>();
            // All eight extents are read; an unused extent has count 0 and adds nothing.
            for (int i = 0; i < 8; i++)
            {
                uint start = BinaryPrimitives.ReadUInt32BigEndian(fork[(16 + 8 * i)..]), count = BinaryPrimitives.ReadUInt32BigEndian(fork[(20 + 8 * i)..]);
                data.AddRange(volume.AsSpan((int)(start * blockSize), (int)(count * blockSize)).ToArray());
            }
            // The joined extents are cut to the logical size.
            var tree = new CatalogTree { data = data.Take((int)BinaryPrimitives.ReadUInt64BigEndian(fork)).ToArray() };
            // The header record follows the 14-byte node descriptor, with depth at 0, root node at
            // 2, node size at 18 and free node count at 26.
            var h = tree.data.AsSpan(14);
            tree.Depth = BinaryPrimitives.ReadUInt16BigEndian(h);
            tree.Root = BinaryPrimitives.ReadUInt32BigEndian(h[2..]);
            tree.nodeSize = BinaryPrimitives.ReadUInt16BigEndian(h[18..]);
            tree.FreeNodes = BinaryPrimitives.ReadUInt32BigEndian(h[26..]);
            return tree;
        }

        (sbyte Kind, uint Next, List<((uint, string) Key, uint Pointer)> Records) Node(uint number)
        {
            // Node n starts at n × nodeSize in the catalog data.
            var node = data.AsSpan((int)number * nodeSize, nodeSize);
            // The record count is at byte 10 of the node descriptor; the kind is the signed byte
            // at 8 and Next is the link at 0.
            int count = BinaryPrimitives.ReadUInt16BigEndian(node[10..]);
            var records = new List<((uint, string), uint)>();
            for (int i = 0; i < count; i++)
            {
                // Record offsets are stored backward from the end of the node, 2 bytes each, so
                // record i's offset sits at nodeSize − 2(i + 1).
                var record = node[BinaryPrimitives.ReadUInt16BigEndian(node[(nodeSize - 2 * (i + 1))..])..];
                int keyLength = BinaryPrimitives.ReadUInt16BigEndian(record);
                // The key holds its length at 0, the parent id at 2, the name length in characters
                // at 6, and the UTF-16 big-endian name from byte 8.
                var name = Encoding.BigEndianUnicode.GetString(record.Slice(8, 2 * BinaryPrimitives.ReadUInt16BigEndian(record[6..])));
                // Record data follows the key at an even offset. With keyLength 7 it starts at 2 +
                // 7 + 1 = 10.
                var value = record[(2 + keyLength + keyLength % 2)..];
                // In index records that data is a child node number. Leaf records get their first
                // four bytes, or 0, and Find never reads those.
                records.Add(((BinaryPrimitives.ReadUInt32BigEndian(record[2..]), name), value.Length >= 4 ? BinaryPrimitives.ReadUInt32BigEndian(value) : 0));
            }
            return ((sbyte)node[8], BinaryPrimitives.ReadUInt32BigEndian(node), records);
        }

        /// <summary>Every leaf record's key and the leaf node holding it, along the leaf chain.</summary>
        public List<((uint, string) Key, uint Node)> LeafKeys()
        {
            var keys = new List<((uint, string), uint)>();
            // Starts at the first leaf node, the uint 10 bytes into the header record, and follows
            // Next until it reaches 0.
            for (uint n = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(24)); n != 0;)
            {
                var node = Node(n);
                keys.AddRange(node.Records.Select(r => (r.Key, n)));
                n = node.Next;
            }
            return keys;
        }

        /// <summary>The leaf node that a lookup from the root reaches for the key.</summary>
        public uint Find((uint, string) key)
        {
            uint n = Root;
            // Kind 0 marks an index node, and the loop stops at the first node of any other kind.
            for (var node = Node(n); node.Kind == 0; node = Node(n))
                n = node.Records.Last(r => KeyOrder.Compare(r.Key, key) <= 0).Pointer;
            return n;
        }
    }
}
