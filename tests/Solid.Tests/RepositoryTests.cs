/*
 * Runs the metafile, release and update-path console programs as child processes against two small
 * releases, and checks their files and printed output byte for byte. RepositoryFixture writes the
 * v1 and v2 trees once and adds and fixed-scans a metafile for each. It also runs the consoles and
 * recomputes piece digests from the padded release bytes. Every test in the class shares one
 * fixture instance and its files, so tests that edit a metafile work on a randomly named copy.
 * VCDiffTests encodes and decodes deltas in memory, with no console involved.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Solid.Common;
using Solid.VCDiff;
using Xunit;
using Flag = Solid.Repository.Piece.Flag;

namespace Solid.Tests;

/// <summary>
/// Two versions of a release made at run time (64 KiB pieces): v1 = a.bin (150000), b.bin (exactly one piece),
/// sub/c.txt (repetitive text), z_empty (empty, last); v2 = a.bin unchanged, b.bin changed in the middle,
/// d.bin added, sub/c.txt removed. Both are added and fixed-scanned with the metafile console.
/// </summary>
public class RepositoryFixture
{
    /// <summary>
    /// v1 holds 150000 + 65536 + 30000 = 245536 bytes. This length gives ceil(245536 / 65536) = 4
    /// pieces and 262144 - 245536 = 16608 bytes of padding.
    /// </summary>
    public const int PieceLength = 65536;
    public readonly string Dir = Directory.CreateTempSubdirectory("repo").FullName;
    /// <summary>
    /// Passed to every console run, so each run reads the configuration written under this HOME.
    /// </summary>
    public readonly Dictionary<string, string> Env;

    public RepositoryFixture()
    {
        // read before --config applies, so they go into HOME/.snxd/solid.config.yaml (the piece cache lives there too)
        var home = Path.Combine(Dir, "home");
        Directory.CreateDirectory(Path.Combine(home, ".snxd"));
        // The 64kb piece length here must stay equal to PieceLength, because AssertDigests and the
        // offsets asserted in the tests assume it.
        File.WriteAllText(Path.Combine(home, ".snxd", "solid.config.yaml"),
            "app:\n  retryDelay: [0]\n  concurrentRequests: 2\nmetafile:\n  pieceLength: 64kb\npiece:\n  rangeMinimum: 1\n");
        Env = new() { { "HOME", home } };

        // A fixed seed makes the generated file contents the same on every run.
        var random = new Random(7);
        byte[] Bytes(int n) { var b = new byte[n]; random.NextBytes(b); return b; }
        var a = Bytes(150000);
        var b = Bytes(PieceLength);
        Write("v1/a.bin", a);
        Write("v1/b.bin", b);
        // "hello world " is 12 bytes, so c.txt is 12 * 2500 = 30000 bytes.
        Write("v1/sub/c.txt", System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("hello world ", 2500))));
        Write("v1/z_empty", []);
        Write("v2/a.bin", a);
        // b was already written to v1, so flipping two bytes changes only v2/b.bin. The change
        // sits at release offset 150000 + 30000 = 180000, which falls in piece 2.
        b[30000] ^= 0xff;
        b[30001] ^= 0xff;
        Write("v2/b.bin", b);
        Write("v2/d.bin", Bytes(40000));
        Write("v2/z_empty", []);

        foreach (var v in new[] { "v1", "v2" })
        {
            // Each version is first listed with --add, then scanned from its own folder to fill in
            // pieces and padding.
            Ok(Meta($"--metafile={v}.json", $"--add={v}/"));
            Ok(Meta($"--metafile={v}.json", "--scan=fixed", $"--source={v}"));
        }
    }

    public void Write(string name, byte[] data)
    {
        var path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    public string Path_(string name) => Path.Combine(Dir, name);

    public StandIns.Result Meta(params string[] args) => StandIns.Run("Solid.MetaFile.ConsoleApp", args, workDir: Dir, env: Env);
    public StandIns.Result Release(params string[] args) => StandIns.Run("Solid.Release.ConsoleApp", args, workDir: Dir, env: Env);
    public StandIns.Result UpdatePath(params string[] args) => StandIns.Run("Solid.UpdatePath.ConsoleApp", args, workDir: Dir, env: Env);

    public static StandIns.Result Ok(StandIns.Result result)
    {
        // Puts the console output into the failure message, so a failing run shows why.
        Assert.True(result.ExitCode == 0, result.Output);
        return result;
    }

    /// <summary>The release's bytes with each file's pad (fixed scan) or the pad ranges (rollsum scan) in place.</summary>
    public byte[] Padded(JObject meta, string folder)
    {
        var data = new List<byte>();
        // Appends each file in metafile order, followed by its per-file pad of zero bytes; a
        // missing pad counts as zero. For v1 that is 245536 file bytes plus 16608 pad bytes after
        // c.txt.
        foreach (var file in meta["files"]!)
        {
            data.AddRange(File.ReadAllBytes(Path.Combine(Dir, folder, (string)file["name"]!)));
            data.AddRange(new byte[(int?)file["pad"] ?? 0]);
        }
        // Rollsum pad ranges are then inserted as zero runs. Each offset is taken as a position in
        // the finished buffer, so the ranges go in ascending order, after the earlier ones are in
        // place.
        foreach (var pad in (meta["pad"] ?? new JArray()).OrderBy(p => (long)p["offset"]!))
            data.InsertRange((int)(long)pad["offset"]!, new byte[(int)pad["size"]!]);
        return data.ToArray();
    }

    /// <summary>Checks every digest against the release bytes (padding hashed or left out as hashPadding says).</summary>
    public void AssertDigests(JObject meta, string folder)
    {
        var padded = Padded(meta, folder);
        // Only ranges from the metafile's pad list are marked; per-file pads are not.
        var isPad = new bool[padded.Length];
        foreach (var pad in meta["pad"] ?? new JArray())
            for (long i = (long)pad["offset"]!; i < (long)pad["offset"]! + (int)pad["size"]!; i++) isPad[i] = true;
        // A missing hashPadding means true, the default that the metafile leaves out when saving.
        bool hashPadding = (bool?)meta["pieces"]!["hashPadding"] ?? true;
        var digests = meta["pieces"]!["digests"]!.Select(d => Convert.FromBase64String((string)d!)).ToList();
        // There is one digest per started piece: v1's 262144 padded bytes give 4.
        Assert.Equal((padded.Length + PieceLength - 1) / PieceLength, digests.Count);
        for (int i = 0; i < digests.Count; i++)
        {
            // The last piece is cut at the buffer's end. When hashPadding is false, the marked pad
            // bytes are skipped before hashing with SHA-256.
            var piece = Enumerable.Range(i * PieceLength, Math.Min(PieceLength, padded.Length - i * PieceLength))
                .Where(n => hashPadding || !isPad[n]).Select(n => padded[n]).ToArray();
            Assert.Equal(Convert.ToHexString(SHA256.HashData(piece)), Convert.ToHexString(digests[i]));
        }
    }

    public JObject Json(string name) => JObject.Parse(File.ReadAllText(Path.Combine(Dir, name)));
}

/// <summary>The metafile (012), release (006) and update path (009) consoles on Solid.Repository (004) and Solid.VCDiff (002).</summary>
public class RepositoryTests(RepositoryFixture fx) : IClassFixture<RepositoryFixture>
{
    /// <summary>
    /// The v1 file names in metafile order, used by SameTree.
    /// </summary>
    static readonly string[] v1Files = ["a.bin", "b.bin", "sub/c.txt", "z_empty"];

    string Copy(string name)
    {
        // The random name keeps each test's edits away from the fixture's shared metafiles.
        var copy = Guid.NewGuid().ToString("N") + ".json";
        File.Copy(fx.Path_(name), fx.Path_(copy));
        return copy;
    }

    /// <summary>
    /// Compares only the v1 file list, byte for byte, so extra files under right are ignored. A
    /// missing file, z_empty included, makes the read throw.
    /// </summary>
    static bool SameTree(string left, string right) =>
        v1Files.All(f => File.ReadAllBytes(Path.Combine(left, f)).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(right, f))));

    // ---- metafile console (012)

    [Fact]
    public void MetaFileAddListsFilesWithIncludeExcludeAndTime()
    {
        var m = Guid.NewGuid() + ".json";
        // Once *.txt is excluded, only a.bin, b.bin and z_empty remain, and every entry gets the
        // given mtime.
        RepositoryFixture.Ok(fx.Meta($"--metafile={m}", "--add=v1/", "--exclude=*.txt", "--mtime=1700000000"));
        var files = fx.Json(m)["files"]!;
        Assert.Equal(["a.bin", "b.bin", "z_empty"], files.Select(f => (string)f["name"]!));
        Assert.Equal([150000L, 65536L, 0L], files.Select(f => (long)f["size"]!));
        Assert.All(files, f => Assert.Equal(1700000000L, (long)f["mtime"]!));

        // attributes given as a number with the link bit, on files that are no links
        RepositoryFixture.Ok(fx.Meta($"--metafile={m}", "--add=v1/sub/", "--attr=8"));
        // The file from sub/ is appended as the fourth entry and keeps the number as given.
        Assert.Equal(8, (int)fx.Json(m)["files"]![3]!["attr"]!);
    }

    [Fact]
    public void MetaFileRemoveDropsMatchingFiles()
    {
        var m = Copy("v1.json");
        RepositoryFixture.Ok(fx.Meta($"--metafile={m}", "--remove=sub/*"));
        Assert.Equal(["a.bin", "b.bin", "z_empty"], fx.Json(m)["files"]!.Select(f => (string)f["name"]!));
    }

    [Fact]
    public void MetaFileModifySetsAttributesAndTime()
    {
        var m = Copy("v1.json");
        // Only the two .bin entries match. The other entries carry no attr or mtime at all, so
        // they read as null.
        RepositoryFixture.Ok(fx.Meta($"--metafile={m}", "--modify=*.bin", "--attr=5", "--mtime=42"));
        var files = fx.Json(m)["files"]!;
        Assert.Equal([5, 5, null, null], files.Select(f => (int?)f["attr"]));
        Assert.Equal([42L, 42L, null, null], files.Select(f => (long?)f["mtime"]));

        // several letters without a sign set all of them
        RepositoryFixture.Ok(fx.Meta($"--metafile={m}", "--modify=*.bin", "--attr=hx"));
        // 6 replaces the earlier 5 instead of combining with it: 5 is 0b101 and 6 is 0b110, so bit
        // 0 is cleared.
        Assert.Equal([6, 6, null, null], fx.Json(m)["files"]!.Select(f => (int?)f["attr"]));
    }

    [Fact]
    public void MetaFileFixedScanDigestsMatchTheBytesAndSurviveReload()
    {
        // v1 ends with an empty file: its padding goes to the last non-empty file
        var meta = fx.Json("v1.json");
        // Per-file pads in v1 order: the 16608 bytes go after c.txt, the third file.
        Assert.Equal([0, 0, 16608, 0], meta["files"]!.Select(f => (int)f["pad"]!));
        Assert.Null(meta["pieces"]!["hashPadding"]); // the default, left out when saved ...
        fx.AssertDigests(meta, "v1");
        var loaded = Repository.MetaFile.Load(new Uri(fx.Path_("v1.json")), [0]);
        Assert.True(loaded.Pieces.HashPadding); // ... and back on load
        Assert.Equal("sha256", loaded.PieceHashAlgorithm);

        // a release whose size is a multiple of the piece length needs no padding
        fx.Write("aligned/x.bin", Enumerable.Range(0, 2 * RepositoryFixture.PieceLength).Select(i => (byte)(i * 7)).ToArray());
        RepositoryFixture.Ok(fx.Meta("--metafile=aligned.json", "--add=aligned/"));
        RepositoryFixture.Ok(fx.Meta("--metafile=aligned.json", "--scan=fixed", "--source=aligned"));
        // 131072 bytes is exactly two pieces, so no file gets a pad.
        Assert.Equal(0, (int)fx.Json("aligned.json")["files"]![0]!["pad"]!);
        fx.AssertDigests(fx.Json("aligned.json"), "aligned");
    }

    [Fact]
    public void MetaFileRollsumScanDigestsMatchTheBytes()
    {
        // two workers; in "two" the first one finds no point to stitch at and runs on to the end
        var two = new byte[2 * RepositoryFixture.PieceLength];
        new Random(2).NextBytes(two);
        fx.Write("two/two.bin", two);
        foreach (var folder in new[] { "v1", "two" })
        {
            var m = Guid.NewGuid() + ".json";
            RepositoryFixture.Ok(fx.Meta($"--metafile={m}", $"--add={folder}/"));
            RepositoryFixture.Ok(fx.Meta($"--metafile={m}", "--scan=rollsum", $"--source={folder}"));
            var meta = fx.Json(m);
            // A rollsum scan must record at least one pad range, which AssertDigests then places
            // and marks.
            Assert.NotEmpty(meta["pad"]!);
            fx.AssertDigests(meta, folder);
        }
    }

    [Theory]
    [InlineData("--id=my-id", "id", "my-id")]
    [InlineData("--description=file:DESC", "description", "from a file")]
    [InlineData("--version=1.2.3", "version", "1.2.3")]
    [InlineData("--minify", "version", null)]
    public void MetaFileSetsIdDescriptionVersionOrMinifies(string option, string key, string? expected)
    {
        var m = Copy("v1.json");
        File.WriteAllText(fx.Path_("desc.txt"), "from a file");
        // file:DESC is swapped for the file URI of desc.txt, so the description is read from that
        // file.
        var stop = RepositoryFixture.Ok(fx.Meta($"--metafile={m}", option.Replace("file:DESC", new Uri(fx.Path_("desc.txt")).AbsoluteUri))).Output;
        var text = File.ReadAllText(fx.Path_(m));
        var meta = JObject.Parse(text);
        // With --minify the version is left unset, so the expected value is null.
        Assert.Equal(expected, (string?)meta[key]);
        // Only the minified output may be written without a line break.
        Assert.Equal(option == "--minify", !text.Contains('\n'));
        // The console prints the metafile's id whatever the option was.
        Assert.Contains("MetaFileId: " + meta.Value<string>("id"), stop);
    }

    [Fact]
    public void MetaFileStatCountsDuplicatePieces()
    {
        var piece = new byte[RepositoryFixture.PieceLength];
        new Random(1).NextBytes(piece);
        fx.Write("dup/a", piece);
        fx.Write("dup/b", piece);
        fx.Write("dup/c", [1, 2, 3]);
        RepositoryFixture.Ok(fx.Meta("--metafile=dup.json", "--add=dup/"));
        RepositoryFixture.Ok(fx.Meta("--metafile=dup.json", "--scan=fixed", "--source=dup"));
        var before = File.ReadAllText(fx.Path_("dup.json"));
        var output = RepositoryFixture.Ok(fx.Meta("--metafile=dup.json", "--stat")).Output;
        // 65536 + 65536 + 3 = 131075 bytes make ceil(131075 / 65536) = 3 pieces. The identical
        // pieces from a and b count as one duplicate.
        Assert.Contains("BytesTotal: 131075", output);
        Assert.Contains("FilesTotal: 3", output);
        Assert.Contains("PiecesDuplicated: 1", output);
        Assert.Contains("PiecesTotal: 3", output);
        // --stat only reads, so the file must be unchanged afterwards.
        Assert.Equal(before, File.ReadAllText(fx.Path_("dup.json")));
    }

    [Fact]
    public void MetaFileDiffReportsAddedRemovedAndChanged()
    {
        // v2 gains d.bin and loses sub/c.txt. Pieces 0 and 1 lie wholly inside the unchanged
        // a.bin, while pieces 2 and 3 hold the edited b.bin and the changed tail.
        var output = RepositoryFixture.Ok(fx.Meta("--metafile=v2.json", "--diff=v1.json")).Output;
        Assert.Contains("FilesAdded: 1", output);
        Assert.Contains("FilesRemoved: 1", output);
        Assert.Contains("PiecesChanged: 2", output);
        // Piece 2 counts all 65536 bytes. Piece 3 counts only v2's data, 255536 - 196608 = 58928
        // bytes, and not its padding.
        Assert.Contains($"BytesChanged: {RepositoryFixture.PieceLength + 58928}", output);
    }

    [Fact]
    public void MetaFileWithoutMetafileShowsHelp()
    {
        var result = fx.Meta();
        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("--metafile=VALUE", result.Output);
    }

    // ---- release console (006)

    [Fact]
    public void ReleasePiecesWithGzipAesAndPadRebuildIdenticalFiles()
    {
        // Each flag set writes the release as pieces, then rebuilds the plain files from those
        // pieces with the same password.
        foreach (var (name, flags) in new[] { ("gz", "--target_flags=gzip"), ("aes", "--target_flags=aes256"), ("pad", "--target_flags=pad") })
        {
            var id = Guid.NewGuid().ToString("N");
            RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", $"--target={id}p", "--target_type=piece", flags, "--target_password=pw"));
            // There is one piece file per piece, and v1 has 4.
            Assert.Equal(4, Directory.GetFiles(fx.Path_(id + "p"), "*.solidpiece", SearchOption.AllDirectories).Length);
            RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", $"--source={id}p", "--source_type=piece", "--source_password=pw", $"--target={id}f"));
            Assert.True(SameTree(fx.Path_("v1"), fx.Path_(id + "f")), name);
        }

        // a piece read from the release changes its stored form layer by layer and still gives its digest
        var meta = Repository.MetaFile.Load(new Uri(fx.Path_("v1.json")), [0]);
        using var release = new Repository.ReleaseStream(meta, new Repository.StorageSettings(new Uri(fx.Path_("v1/")), Repository.StorageType.File));
        using var piece = new Repository.Piece(meta);
        // Piece 3 is the last piece and the only one that ends in padding.
        piece.Load(release, 3);
        piece.Password = "pw";
        foreach (var flags in new[] { Flag.Pad | Flag.GZip, Flag.GZip, Flag.GZip | Flag.AES256, Flag.AES256 })
            piece.ApplyFlags(flags, 3);
        Assert.Equal(meta.Pieces.Digests[3], piece.Digest(3));

        // the release's last bytes, sought from its end
        var tail = new byte[5];
        // Seeking from the end yields c.txt's last bytes rather than zeros, so the stream ends at
        // the last real byte and leaves out the 16608 pad bytes.
        release.Seek(-5, SeekOrigin.End);
        release.ReadExactly(tail);
        Assert.Equal(File.ReadAllBytes(fx.Path_("v1/sub/c.txt"))[^5..], tail);
    }

    [Fact]
    public void ReleaseCreateOverOlderCopiesGivesTheSourceFiles()
    {
        var id = Guid.NewGuid().ToString("N");
        // An older tree to overwrite: a.bin has the wrong size and contents, and c.txt is short.
        fx.Write($"{id}/a.bin", new byte[200000]);
        fx.Write($"{id}/sub/c.txt", [1, 2, 3]);
        RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", $"--target={id}", "--overwrite"));
        Assert.True(SameTree(fx.Path_("v1"), fx.Path_(id)));
        // A full check over the rebuilt tree must pass as well.
        RepositoryFixture.Ok(fx.Release("--check=full", "--source_metafile=v1.json", $"--source={id}"));
    }

    [Fact]
    public void ReleaseCheckExistsReportsAMissingPiece()
    {
        // On the plain files, the exists check passes before any piece store is made.
        RepositoryFixture.Ok(fx.Release("--check=exists", "--source_metafile=v1.json", "--source=v1"));
        RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", "--target=exists", "--target_type=piece"));
        RepositoryFixture.Ok(fx.Release("--check=exists", "--source_metafile=v1.json", "--source=exists", "--source_type=piece"));
        var missing = Directory.GetFiles(fx.Path_("exists"), "*.solidpiece", SearchOption.AllDirectories)[0];
        File.Delete(missing);
        var result = fx.Release("--check=exists", "--source_metafile=v1.json", "--source=exists", "--source_type=piece");
        // Exit code 3 signals failed checks, and the output must name the deleted piece file.
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("FailuresCount: 1", result.Output);
        Assert.Contains(Path.GetFileName(missing), result.Output);
    }

    [Fact]
    public void ReleaseCheckReportsAChangedByteInFilesAndPieces()
    {
        RepositoryFixture.Ok(fx.Release("--check=full", "--source_metafile=v1.json", "--source=v1"));
        Directory.CreateDirectory(fx.Path_("changed/sub"));
        foreach (var f in v1Files) File.Copy(fx.Path_("v1/" + f), fx.Path_("changed/" + f));
        var bytes = File.ReadAllBytes(fx.Path_("changed/b.bin"));
        bytes[1000] ^= 1;
        File.WriteAllBytes(fx.Path_("changed/b.bin"), bytes);
        var result = fx.Release("--check=full", "--source_metafile=v1.json", "--source=changed");
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("FailuresCount: 1", result.Output);
        Assert.Contains("Digest mismatch", result.Output);
        Assert.Contains("PieceIndex: 2", result.Output); // 150000 + 1000 lies in the third piece

        // Pieces stored both gzipped and encrypted must also check clean when the password is
        // given.
        RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", "--target=gzcheck", "--target_type=piece", "--target_flags=gzip,aes256", "--target_password=pw"));
        RepositoryFixture.Ok(fx.Release("--check=full", "--source_metafile=v1.json", "--source=gzcheck", "--source_type=piece", "--source_password=pw"));
    }

    [Fact]
    public void ReleaseCreateCopiesTheMetafileAndWritesTheCatalog()
    {
        var output = RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", "--target=cat", "--target_type=piece", "--target_flags=gzip",
            "--target_metafile=cat/meta.json", "--target_catalog=cat/catalog.json", "--target_publish=https://cdn.example.com/v1/")).Output;
        // 245536 is the sum of v1's file sizes, without the 16608 pad bytes.
        Assert.Contains("ReleaseSize: 245536", output);
        // The metafile is copied byte for byte, not rewritten.
        Assert.Equal(File.ReadAllBytes(fx.Path_("v1.json")), File.ReadAllBytes(fx.Path_("cat/meta.json")));
        var catalog = fx.Json("cat/catalog.json");
        Assert.Equal(fx.Json("v1.json")["id"]!.ToString(), catalog["id"]!.ToString());
        var remote = catalog["config"]!["remote"]![0]!;
        Assert.Equal("httpPiece", (string)remote["type"]!);
        Assert.Equal("https://cdn.example.com/v1/", (string)remote["baseUrl"]!);
        Assert.Equal(2, (int)remote["flags"]!); // gzip
    }

    StandIns.Result CheckOverHttp(string file, params string[] args)
    {
        // Only a free port number is picked here. The server command receives it through the PORT
        // placeholder in its arguments.
        int port = StandIns.FreePort();
        var info = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = fx.Dir };
        foreach (var arg in args) info.ArgumentList.Add(arg.Replace("PORT", port.ToString()));
        using var server = Process.Start(info)!;
        try
        {
            // Waits until the server listens before the check sends any requests.
            StandIns.WaitForPort(port);
            // Two requests split the release between two workers, so one read starts away from
            // offset zero.
            return fx.Release("--check=full", $"--source_metafile=http://127.0.0.1:{port}/v3.json", $"--source=http://127.0.0.1:{port}/v3/", "--requests=2");
        }
        finally
        {
            // The server is killed in finally, so it does not outlive a check that throws.
            server.Kill();
        }
    }

    [Fact]
    public void ReleaseCheckOverHttpUsesRanges()
    {
        // busybox httpd answers Range requests with 206; the second worker starts in the middle of a.bin and reads on
        var bytes = new byte[450000];
        new Random(3).NextBytes(bytes);
        fx.Write("v3/a.bin", bytes);
        RepositoryFixture.Ok(fx.Meta("--metafile=v3.json", "--add=v3/"));
        RepositoryFixture.Ok(fx.Meta("--metafile=v3.json", "--scan=fixed", "--source=v3"));
        var output = RepositoryFixture.Ok(CheckOverHttp("busybox", "httpd", "-f", "-p", "127.0.0.1:PORT", "-h", fx.Dir)).Output;
        Assert.Contains("Workers: 2", output);
        // python's http.server ignores Range: the read starting mid-file must fail instead of giving the wrong bytes
        var result = CheckOverHttp("python3", "-m", "http.server", "PORT", "--bind", "127.0.0.1");
        // Exit code 3, with a message about the ignored range, is the required outcome.
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("Web server ignored the range request (http://127.0.0.1", result.Output);
    }

    [Fact]
    public void ReleaseCheckOnNsReadsFromAnOffset()
    {
        // files and pieces held on ns://; two workers, the second starts reading inside a.bin
        var (port, nsDir) = TransferTests.Ns.Value;
        var id = Guid.NewGuid().ToString("N");
        // Maps the name nsstore to the local server and its credentials; the file is passed with
        // --config.
        File.WriteAllText(fx.Path_(id + ".yaml"), $"ns:\n  nsstore:\n    endpoint: http://127.0.0.1:{port}\n    user: testkey\n    password: s3cret\n");
        // Writes straight into the server's folder under 9/<id>/, once as files and once as
        // pieces.
        RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", $"--target={nsDir}/9/{id}/f"));
        RepositoryFixture.Ok(fx.Release("--create", "--source_metafile=v1.json", "--source=v1", $"--target={nsDir}/9/{id}/p", "--target_type=piece"));
        StandIns.Result Check(string type) => fx.Release("--check=full", "--source_metafile=v1.json", $"--source=ns://nsstore/9/{id}/{type}/",
            "--source_type=" + (type == "f" ? "file" : "piece"), "--requests=2", $"--config={id}.yaml");

        Assert.Contains("Workers: 2", RepositoryFixture.Ok(Check("f")).Output);
        RepositoryFixture.Ok(Check("p"));
        var path = Path.Combine(nsDir, "9", id, "f", "a.bin");
        var bytes = File.ReadAllBytes(path);
        // a.bin byte 140000 lies in piece 140000 / 65536 = 2, which the failed check must report.
        bytes[140000] ^= 1;
        File.WriteAllBytes(path, bytes);
        var result = Check("f");
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("PieceIndex: 2", result.Output);
    }

    [Fact]
    public void ReleaseOnS3ReadsFromAnOffset()
    {
        // An environment built from the fixture's HOME for S3 access, used here instead of fx.Env.
        var env = TransferTests.S3Env(fx.Env["HOME"]);
        StandIns.Result Release(params string[] args) => StandIns.Run("Solid.Release.ConsoleApp", args, workDir: fx.Dir, env: env);
        var s3 = $"s3://testbucket/{Guid.NewGuid():N}/";
        RepositoryFixture.Ok(Release("--create", "--source_metafile=v1.json", "--source=v1", "--target=" + s3));
        // Two requests give two workers here too, so one of them starts reading away from offset
        // zero.
        Assert.Contains("Workers: 2", RepositoryFixture.Ok(Release("--check=full", "--source_metafile=v1.json", "--source=" + s3, "--requests=2")).Output);
    }

    // ---- update path console (009)

    string[] UpdateArgs(params string[] more) =>
        ["--source_metafile=v1.json", "--source=v1", "--target_metafile=v2.json", "--target=v2", .. more];

    [Fact]
    public void UpdatePathIndexIsBuiltThenReused()
    {
        var index = Guid.NewGuid() + ".idx";
        // The first run builds the index, writes it and reports its size.
        var first = RepositoryFixture.Ok(fx.UpdatePath(UpdateArgs($"--source_index={index}"))).Output;
        Assert.Contains("IndexSize:", first);
        var file = File.ReadAllBytes(fx.Path_(index));
        // The index file must start with this fixed four-byte signature.
        Assert.Equal([0xdd, 0x30, 0xf3, 0x31], file.Take(4));
        // after the signature a whole gzip stream, whose trailer holds the length it unpacks to
        using var unpacked = new MemoryStream();
        new GZipStream(new MemoryStream(file, 4, file.Length - 4), CompressionMode.Decompress).CopyTo(unpacked);
        // BitConverter reads the last four bytes little-endian, the byte order in which the gzip
        // trailer stores them.
        Assert.Equal(unpacked.Length, BitConverter.ToInt32(file, file.Length - 4));
        // The second run finds the index file and loads it instead of building it again.
        var second = RepositoryFixture.Ok(fx.UpdatePath(UpdateArgs($"--source_index={index}"))).Output;
        Assert.Contains("IndexLoading:", second);
        Assert.DoesNotContain("IndexSize:", second);
    }

    [Fact]
    public void UpdatePathMaskMarksTheChangedPieces()
    {
        var output = RepositoryFixture.Ok(fx.UpdatePath(UpdateArgs("--mask"))).Output;
        // pieces 0 and 1 (inside a.bin) are unchanged; 2 (b.bin changed) and 3 (d.bin added) differ: bits 0b0011
        Assert.Contains("Mask: " + Convert.ToBase64String([0b0011_0000]), output);
        // 4 matches v2's piece count.
        Assert.Contains("MaskSize: 4", output);
        // a release against itself: nothing differs, the padded last piece included
        output = RepositoryFixture.Ok(fx.UpdatePath(["--source_metafile=v1.json", "--source=v1", "--target_metafile=v1.json", "--target=v1", "--mask"])).Output;
        // A single zero byte means no bit is set for any of the 4 pieces.
        Assert.Contains("Mask: " + Convert.ToBase64String([0]), output);
    }

    [Fact]
    public void UpdatePathDeltasDecodeToTheTargetPieces()
    {
        var id = Guid.NewGuid().ToString("N");
        var output = RepositoryFixture.Ok(fx.UpdatePath(UpdateArgs($"--source_index={id}.idx", "--mask", $"--output={id}"))).Output;
        // Only pieces 2 and 3 differ, and exactly two delta files are expected for them.
        Assert.Contains("DeltaPieces: 2", output);

        // The v1 and v2 bytes without padding, with z_empty adding nothing; the v2 bytes total
        // 255536.
        var source = File.ReadAllBytes(fx.Path_("v1/a.bin")).Concat(File.ReadAllBytes(fx.Path_("v1/b.bin"))).Concat(File.ReadAllBytes(fx.Path_("v1/sub/c.txt"))).ToArray();
        var target = File.ReadAllBytes(fx.Path_("v2/a.bin")).Concat(File.ReadAllBytes(fx.Path_("v2/b.bin"))).Concat(File.ReadAllBytes(fx.Path_("v2/d.bin"))).ToArray();
        var targetMeta = fx.Json("v2.json");
        // Deltas are stored under the output folder by target metafile id, then by source metafile
        // id.
        var deltaDir = Path.Combine(fx.Path_(id), "delta", targetMeta["id"]!.ToString(), fx.Json("v1.json")["id"]!.ToString());
        var digests = targetMeta["pieces"]!["digests"]!.Select(d => Convert.ToHexStringLower(Convert.FromBase64String((string)d!))).ToList();
        Assert.Equal(2, Directory.GetFiles(deltaDir).Length);
        foreach (var n in new[] { 2, 3 })
        {
            // Each delta file is named after the lowercase hex digest of the target piece it
            // rebuilds.
            var file = File.ReadAllBytes(Path.Combine(deltaDir, digests[n] + ".soliddelta"));
            Assert.Equal([0x6e, 0x2b, 0x3b, 0x61, 0, 4], file.Take(6)); // piece signature, VCDiff flag
            // Bytes 6 to 9 hold the first source piece index, big-endian, and byte 10 holds the
            // number of source pieces. The VCDiff data starts at byte 11.
            int sourceStart = (file[6] << 24) | (file[7] << 16) | (file[8] << 8) | file[9];
            int sourceCount = file[10];
            // v1 has padding only after its last piece, so source piece i starts at i * PieceLength
            var window = source.Skip(sourceStart * RepositoryFixture.PieceLength).Take(sourceCount * RepositoryFixture.PieceLength).ToArray();
            var decoder = new Decoder();
            decoder.Reset(file[11..]);
            // Piece 3 starts at 196608, and Take stops at the end of target, so it compares 58928
            // unpadded bytes.
            var expected = target.Skip(n * RepositoryFixture.PieceLength).Take(RepositoryFixture.PieceLength).ToArray();
            Assert.Equal(expected, decoder.Decode(window));
        }
    }

    [Fact]
    public void UpdatePathCatalogCarriesRemoteAndMask()
    {
        var id = Guid.NewGuid().ToString("N");
        RepositoryFixture.Ok(fx.UpdatePath(UpdateArgs("--mask", $"--output_catalog={id}.json", "--output_publish=https://cdn.example.com/delta/")));
        var catalog = fx.Json(id + ".json");
        Assert.Equal(fx.Json("v2.json")["id"]!.ToString(), catalog["id"]!.ToString());
        Assert.Equal("https://cdn.example.com/delta/", (string)catalog["config"]!["remote"]![0]!["baseUrl"]!);
        // The same mask as the plain --mask run, with bits for pieces 2 and 3.
        Assert.Equal(Convert.ToBase64String([0b0011_0000]), (string)catalog["config"]!["mask"]!);
    }
}

/// <summary>Solid.VCDiff (002): RFC 3284 windows encoded and decoded again.</summary>
public class VCDiffTests
{
    /// <summary>
    /// Encodes target against source into an in-memory delta, then decodes it with source as the
    /// dictionary. The writer is reset to the source length before encoding starts.
    /// </summary>
    static byte[] RoundTrip(byte[] source, byte[] target)
    {
        using var delta = new MemoryStream();
        var writer = new CodeTableWriter(delta);
        writer.Reset(source.Length);
        var encoder = new Encoder(Math.Max(source.Length, target.Length)); // sized for the larger block table, as Repository.VCDiff does
        encoder.Reset(source);
        encoder.Encode(target, target.Length, true, writer);
        var decoder = new Decoder();
        decoder.Reset(delta.ToArray());
        return decoder.Decode(source);
    }

    [Fact]
    public void EditedAndRepetitiveDataDecodeToTheTarget()
    {
        var source = new byte[20000];
        new Random(3).NextBytes(source);
        // Keeps 5000 bytes, adds 3 new ones, then continues with source from offset 9000. The
        // result is 16003 bytes, with a 4000-byte gap.
        var edited = source.Take(5000).Concat(new byte[] { 1, 2, 3 }).Concat(source.Skip(9000)).ToArray();
        Assert.Equal(edited, RoundTrip(source, edited));
        // copies inside the target that overlap the bytes they produce
        var repeats = source.Concat(System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("hello", 100)))).ToArray();
        Assert.Equal(repeats, RoundTrip(source, repeats));
    }
}
