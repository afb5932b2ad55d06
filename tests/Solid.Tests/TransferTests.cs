/*
 * Runs the transfer console as a child process with a JSON log and checks the last STOP record for
 * each operation: copy, put, dump, delete, list and sync. The locations are local files, a folder
 * served by python's http.server, stdin, an s3rver bucket, velrerix+s3 through the Axis server and
 * an ns server. Stdin carries the locations one per line, usually closed by an empty line. The
 * s3rver and ns servers and a HOME holding a config file are each made once per run and shared;
 * each test builds its own tree with MakeTree. RoundTrip runs one sync, delete, list and copy
 * sequence against any storage root for the three storage tests.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;
using Solid.Common.Uris;
using Xunit;

namespace Solid.Tests;

/// <summary>The transfer console (001 Solid.Transfer.ConsoleApp) on file, http, stdin, s3, velrerix+s3 and ns locations.</summary>
public class TransferTests
{
    /// <summary>
    /// Created once and passed as HOME to every Transfer run through S3Env; the config sets
    /// app.retryDelay to a list holding only 0.
    /// </summary>
    static readonly Lazy<string> home = new(() =>
    {
        // app.retryDelay is read before --config applies, so it goes into HOME/.snxd/solid.config.yaml.
        var dir = Directory.CreateTempSubdirectory("transfer-home").FullName;
        Directory.CreateDirectory(Path.Combine(dir, ".snxd"));
        File.WriteAllText(Path.Combine(dir, ".snxd", "solid.config.yaml"), "app:\n  retryDelay: [0]\n");
        return dir;
    });

    /// <summary>
    /// Every Transfer call goes through S3Env, which reads s3Port.Value, so s3rver starts at the
    /// first transfer of any test, with testbucket made at start and its data in a temporary
    /// folder.
    /// </summary>
    static readonly Lazy<int> s3Port = new(() =>
    {
        int port = StandIns.FreePort();
        var data = Directory.CreateTempSubdirectory("s3rver").FullName;
        StandIns.StartProcess(Path.Combine(StandIns.Root, "stubs", "s3", "node_modules", ".bin", "s3rver"), "-d", data, "-a", "127.0.0.1", "-p", port.ToString(), "--configure-bucket", "testbucket");
        StandIns.WaitForPort(port);
        return port;
    });

    /// <summary>
    /// The key name and key given on this command line must match the user and password in
    /// NsRoundTrip's config.
    /// </summary>
    internal static readonly Lazy<(int Port, string Dir)> Ns = new(() =>
    {
        int port = StandIns.FreePort();
        var dir = Directory.CreateTempSubdirectory("ns").FullName;
        StandIns.StartProcess("python3", Path.Combine(StandIns.Root, "stubs", "ns", "ns_stub.py"), "--dir", dir, "--port", port.ToString(), "--key-name", "testkey", "--key", "s3cret");
        StandIns.WaitFor(Path.Combine(dir, "ready"));
        return (port, dir);
    });

    /// <summary>The environment that points the AWS SDK at the s3rver stand-in (bucket testbucket), with HOME.</summary>
    internal static Dictionary<string, string> S3Env(string homeDir) => new()
    {
        ["HOME"] = homeDir,
        ["AWS_ENDPOINT_URL_S3"] = $"http://127.0.0.1:{s3Port.Value}",
        ["AWS_REGION"] = "us-east-1",
        ["AWS_ACCESS_KEY_ID"] = "S3RVER",
        ["AWS_SECRET_ACCESS_KEY"] = "S3RVER",
    };

    /// <summary>Runs the program in dir with stdin lines; returns the exit code, the STOP record and the whole output.</summary>
    static (int ExitCode, JObject Stop, string Output) Transfer(string dir, string stdin, params string[] args)
    {
        // --log=json,minify is appended so that log records arrive as JSON lines; the null token
        // means the Axis server's current token.
        var result = StandIns.Run("Solid.Transfer.ConsoleApp", [.. args, "--log=json,minify"], stdin, null, dir, S3Env(home.Value));
        // Only lines that start with '{' are parsed; Last throws if no STOP record is present.
        var stop = result.Output.Split('\n').Where(l => l.StartsWith('{')).Select(JObject.Parse).Last(o => (string?)o["type"] == "STOP");
        return (result.ExitCode, stop, result.Output);
    }

    /// <summary>A temp dir with src/a.txt, src/.hidden, src/sub/b.txt and src/sub/deep/c.txt.</summary>
    static string MakeTree()
    {
        var dir = Directory.CreateTempSubdirectory("transfer").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "src", "sub", "deep"));
        File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(dir, "src", ".hidden"), "hidden");
        File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "bravo!");
        File.WriteAllText(Path.Combine(dir, "src", "sub", "deep", "c.txt"), "charlie");
        return dir;
    }

    /// <summary>
    /// Each entry is "relative path=content", sorted so that two trees compare as arrays;
    /// MakeTree's src gives .hidden=hidden, a.txt=alpha, sub/b.txt=bravo! and
    /// sub/deep/c.txt=charlie.
    /// </summary>
    static string[] Tree(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(dir, f) + "=" + File.ReadAllText(f)).Order().ToArray();

    /// <summary>
    /// The found locations, sorted so they can be compared with an expected array.
    /// </summary>
    static string[] Locations(JObject stop) => stop["found"]!.Select(f => (string)f["location"]!).Order().ToArray();

    [Fact]
    public void CopyTakesTheFileNameForAFolderAndReportsAMissingSource()
    {
        var dir = MakeTree();
        // Stdin holds source and target pairs: the first pair's source is missing, and b.txt
        // copied into the folder dst/x/ keeps its file name.
        var (code, stop, _) = Transfer(dir, "src/missing.txt\ndst/\nsrc/sub/b.txt\ndst/x/\n\n", "--copy");

        // A missing source gives exit code 2 and names the file in the error, while the other pair
        // is still copied.
        Assert.Equal(2, code);
        Assert.Contains("missing.txt", (string)stop["error"]!["fileName"]!);
        Assert.Equal(["x/b.txt=bravo!"], Tree(Path.Combine(dir, "dst")));
    }

    [Fact]
    public void PutWritesBase64Content()
    {
        var dir = MakeTree();
        // Put reads base64 content and then a target; "put me" is 6 bytes, hence bytesCopied 6.
        var (code, stop, _) = Transfer(dir, Convert.ToBase64String("put me"u8.ToArray()) + "\nout/p.txt\n\n", "--put");

        Assert.Equal(0, code);
        Assert.Equal(6, (int)stop["bytesCopied"]!);
        Assert.Equal("put me", File.ReadAllText(Path.Combine(dir, "out", "p.txt")));
    }

    [Fact]
    public void DumpPrintsFilesAndStdinWithoutClosingEmptyLine()
    {
        var dir = MakeTree();
        var stdin = "src/a.txt\nstdin://localhost/x\n\n" + Convert.ToBase64String("from stdin"u8.ToArray());
        var (code, stop, _) = Transfer(dir, stdin, "--dump");

        Assert.Equal(0, code);
        Assert.Equal(["alpha", "from stdin"], stop["dump"]!.Select(d => (string)d!).ToArray());

        // stdin that ends without the empty line
        Assert.Equal(["alpha"], Transfer(dir, "src/a.txt", "--dump").Stop["dump"]!.Select(d => (string)d!).ToArray());

        // an s3 read that breaks off after five bytes is tried again and gives the content once
        int port = StandIns.FreePort();
        // The server announces Content-Length 10 but sends only "hello" on the first GET, so the
        // read breaks off after five bytes; every later GET sends all ten bytes.
        StandIns.StartProcess("python3", "-c", """
            import http.server, sys
            class H(http.server.BaseHTTPRequestHandler):
                def do_GET(self):
                    self.send_response(200); self.send_header("Content-Length", "10"); self.end_headers()
                    self.wfile.write(b"hello" if self.server.first else b"helloworld"); self.server.first = False
            server = http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), H); server.first = True; server.serve_forever()
            """, port.ToString());
        StandIns.WaitForPort(port);
        var env = S3Env(home.Value);
        // Only the S3 endpoint moves to this server; the region, keys and HOME stay as S3Env sets
        // them.
        env["AWS_ENDPOINT_URL_S3"] = $"http://127.0.0.1:{port}";
        var output = StandIns.Run("Solid.Transfer.ConsoleApp", ["--dump", "--log=json,minify"], "s3://testbucket/x\n\n", null, dir, env).Output;
        stop = output.Split('\n').Where(l => l.StartsWith('{')).Select(JObject.Parse).Last(o => (string?)o["type"] == "STOP");
        // The retried read must appear once with all ten bytes, not as the partial bytes followed
        // by the full content.
        Assert.Equal(["helloworld"], stop["dump"]!.Select(d => (string)d!).ToArray());
    }

    [Fact]
    public void DeleteWithBaseRemovesEmptiedFoldersUpToTheBase()
    {
        var dir = MakeTree();
        // With --base=src/sub/, deleting both files empties deep and sub, and both are removed;
        // src lies outside the base and is kept.
        var (code, stop, _) = Transfer(dir, "src/sub/deep/c.txt\nsrc/sub/b.txt\n\n", "--delete", "--base=src/sub/");

        Assert.Equal(0, code);
        Assert.Equal(2, (int)stop["deleted"]!);
        Assert.False(Directory.Exists(Path.Combine(dir, "src", "sub")));
        // Only the files directly in src remain.
        Assert.Equal([".hidden=hidden", "a.txt=alpha"], Tree(Path.Combine(dir, "src")));

        // the parent of a location with a query is its folder
        Assert.Equal(new Uri("https://host/a/"), Solid.Common.Extensions.UriExtensions.Parent(new Uri("https://host/a/b.txt?version=2")));
    }

    [Fact]
    public void ListKeepsEverySourceAndSkipsHiddenFiles()
    {
        var dir = MakeTree();
        // --ignore_404 lets the missing src/nothere/ pass with exit code 0; the two other sources
        // give three files.
        var (code, stop, _) = Transfer(dir, "src/sub/\nsrc/a.txt\nsrc/nothere/\n\n", "--list", "--ignore_404");

        Assert.Equal(0, code);
        // Found locations come back as full paths under the work folder.
        Assert.Equal(new[] { "src/a.txt", "src/sub/b.txt", "src/sub/deep/c.txt" }.Select(p => Path.Combine(dir, p)), Locations(stop));

        // folders come before files: start after the nested file, one entry
        stop = Transfer(dir, "src/\n\n", "--list", "--hidden", "--start_after=src/sub/deep/c.txt", "--limit=1").Stop;
        // src/ is listed with hidden files, starting after the nested c.txt and limited to one
        // entry, which must lie outside deep.
        Assert.Single(stop["found"]!);
        Assert.DoesNotContain("deep", (string)stop["found"]![0]!["location"]!);

        // a plain folder is no link; an entry without attributes still lists
        var folder = new Uri(Path.Combine(dir, "src", "sub")).Info(true);
        Assert.False(folder.Attributes!.Value.HasFlag(Solid.Common.AttributeFlag.SymLink));
        // A UriInfo built with no attributes gives an empty string under Attributes in
        // ToDictionary.
        Assert.Equal(string.Empty, new UriInfo(folder.Location, 0, null, null, null).ToDictionary()["Attributes"]);
    }

    [Fact]
    public void SyncCopiesNewFilesDeletesExtrasAndDryRunChangesNothing()
    {
        var dir = MakeTree();
        Directory.CreateDirectory(Path.Combine(dir, "dst"));
        File.WriteAllText(Path.Combine(dir, "dst", "extra.txt"), "extra");

        // --dry_run counts the three files without a leading dot that would be copied but leaves
        // dst holding only extra.txt.
        var dry = Transfer(dir, "src/\ndst/\n\n", "--sync", "--dry_run");
        Assert.Equal(3, (int)dry.Stop["filesCopied"]!);
        Assert.Equal(["extra.txt=extra"], Tree(Path.Combine(dir, "dst")));

        var (code, stop, _) = Transfer(dir, "src/\ndst/\n\n", "--sync", "--hidden");
        Assert.Equal(0, code);
        // With --hidden all four files are copied and extra.txt is the single deletion, so dst
        // ends up equal to src.
        Assert.Equal(1, (int)stop["deleted"]!);
        Assert.Equal(Tree(Path.Combine(dir, "src")), Tree(Path.Combine(dir, "dst")));

        // a single file into a folder keeps the copy
        Transfer(dir, "src/sub/b.txt\none/\n\n", "--sync");
        Assert.Equal(["b.txt=bravo!"], Tree(Path.Combine(dir, "one")));
    }

    [Fact]
    public void HttpSourcesCopyDumpAndList()
    {
        var dir = MakeTree();
        int port = StandIns.FreePort();
        // python's http.server serves src, so its folders answer with generated pages.
        StandIns.StartProcess("python3", "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", Path.Combine(dir, "src"));
        StandIns.WaitForPort(port);
        string web = $"http://127.0.0.1:{port}/";

        Assert.Equal(0, Transfer(dir, $"{web}sub/b.txt\ndst/\n\n", "--copy").ExitCode);
        Assert.Equal("bravo!", File.ReadAllText(Path.Combine(dir, "dst", "b.txt")));
        Assert.Equal("alpha", (string)Transfer(dir, $"{web}a.txt\n\n", "--dump").Stop["dump"]![0]!);

        // nope.txt answers 404 and is skipped; c.txt holds "charlie", seven bytes, so the single
        // entry has length 7.
        var list = Transfer(dir, $"{web}sub/deep/c.txt\n{web}nope.txt\n\n", "--list", "--ignore_404").Stop;
        Assert.Equal(7, (int)list["found"]!.Single()["length"]!);

        // a generated page has no Last-Modified: its time is left out
        var page = Transfer(dir, $"{web}sub\n\n", "--list").Stop["found"]!.Single();
        Assert.Null(page["modifiedTime"]);
    }

    /// <summary>Sync, delete, list and copy through a storage root (s3, velrerix+s3, ns), checked by reading back.</summary>
    static void RoundTrip(string root, params string[] config)
    {
        // names and a folder name with characters that typed locations keep as they are
        var dir = MakeTree();
        // These two files bring the files without a leading dot to five.
        File.WriteAllText(Path.Combine(dir, "src", "report (1).txt"), "report");
        File.WriteAllText(Path.Combine(dir, "src", "sub", "a+b.txt"), "a plus b");
        // All further locations sit under the folder sync(1)/ in the root.
        root += "sync(1)/";
        var sync = Transfer(dir, $"src/\n{root}\n\n", [.. config, "--sync"]);
        Assert.Equal(0, sync.ExitCode);
        Assert.Equal(5, (int)sync.Stop["filesCopied"]!);

        // synced down; again both ways, nothing is copied or deleted
        Assert.Equal(0, Transfer(dir, $"{root}\ndown/\n\n", [.. config, "--sync"]).ExitCode);
        // down must equal src without its entries that start with a dot.
        Assert.Equal(Tree(Path.Combine(dir, "src")).Where(f => f[0] != '.'), Tree(Path.Combine(dir, "down")));
        foreach (var pair in new[] { $"src/\n{root}", $"{root}\ndown/" })
        {
            var same = Transfer(dir, pair + "\n\n", [.. config, "--sync"]);
            Assert.Equal(0, same.ExitCode);
            // On an unchanged pair the STOP record leaves out filesCopied and deleted altogether
            // instead of reporting 0.
            Assert.Null(same.Stop["filesCopied"]);
            Assert.Null(same.Stop["deleted"]);
        }

        // a file gone from the source is deleted from the target, a file deleted from the target is copied again
        File.Delete(Path.Combine(dir, "src", "a.txt"));
        // c.txt is deleted from the root while a.txt was removed from src, so the next sync copies
        // c.txt again and deletes a.txt, one of each.
        Assert.Equal(0, Transfer(dir, $"{root}sub/deep/c.txt\n\n", [.. config, "--delete"]).ExitCode);
        var again = Transfer(dir, $"src/\n{root}\n\n", [.. config, "--sync"]).Stop;
        Assert.Equal(1, (int)again["filesCopied"]!);
        Assert.Equal(1, (int)again["deleted"]!);

        // With --limit=1 the one entry after sub/a+b.txt must be sub/b.txt, ahead of
        // sub/deep/c.txt.
        var list = Transfer(dir, $"{root}\n\n", [.. config, "--list", "--start_after=" + root + "sub/a+b.txt", "--limit=1"]).Stop;
        Assert.Equal([root + "sub/b.txt"], Locations(list));

        // copy back, with a missing key beside
        var copy = Transfer(dir, $"{root}nope.txt\nback/\n{root}sub/deep/c.txt\nback/\n\n", [.. config, "--copy"]);
        // The missing key gives exit code 2 with "Location not found", and the other pair is still
        // copied.
        Assert.Equal(2, copy.ExitCode);
        Assert.Equal("Location not found", (string)copy.Stop["error"]!["errorMessage"]!);
        Assert.Equal(["c.txt=charlie"], Tree(Path.Combine(dir, "back")));
    }

    [Fact]
    public void S3RoundTrip() => RoundTrip($"s3://testbucket/{Guid.NewGuid():N}/");

    [Fact]
    public void VelrerixS3RoundTrip()
    {
        string folder = Guid.NewGuid().ToString("N");
        RoundTrip($"velrerix+s3://vbucket/{folder}/");
        // The Axis server keeps velrerix+s3 objects as files under Dir/s3/<bucket>, so the synced
        // c.txt is read there directly.
        Assert.Equal("charlie", File.ReadAllText(Path.Combine(StandIns.AxisStub.Dir, "s3", "vbucket", folder, "sync(1)", "sub", "deep", "c.txt")));

        // a token about to run out is renewed from stdin, also after a new token that fails
        var dir = Directory.CreateTempSubdirectory("renew").FullName;
        // After the copy pair and the empty line, stdin supplies a token minted with exp=-60 and
        // then one minted with exp=86400, in that order.
        var stdin = $"velrerix+s3://vbucket/{folder}/sync(1)/sub/b.txt\nback/\n\n{StandIns.AxisStub.MintToken("exp=-60")}\n{StandIns.AxisStub.MintToken("exp=86400")}\n";
        // The token passed here, minted with exp=200, replaces the server's current token as
        // SNXD_ACCESS_TOKEN; the run must log that it waits for a new token and still copy b.txt.
        var renew = StandIns.Run("Solid.Transfer.ConsoleApp", ["--copy"], stdin, StandIns.AxisStub.MintToken("exp=200"), dir, S3Env(home.Value));
        Assert.Equal(0, renew.ExitCode);
        Assert.Contains("Waiting for new access token", renew.Output);
        Assert.Equal("bravo!", File.ReadAllText(Path.Combine(dir, "back", "b.txt")));

        // more keys than one listing page holds
        var many = Directory.CreateDirectory(Path.Combine(StandIns.AxisStub.Dir, "s3", "vbucket", folder, "many")).FullName;
        // Files named 0000.txt to 1000.txt are written straight into the server's folder, and the
        // list must count all 1001 of them.
        for (int i = 0; i < 1001; i++)
            File.WriteAllText(Path.Combine(many, $"{i:D4}.txt"), "x");
        Assert.Equal(1001, (int)Transfer(MakeTree(), $"velrerix+s3://vbucket/{folder}/many/\n\n", "--list").Stop["filesFound"]!);
    }

    [Fact]
    public void NsRoundTrip()
    {
        var (port, nsDir) = Ns.Value;
        var config = Path.Combine(Directory.CreateTempSubdirectory("nsconfig").FullName, "ns.yaml");
        // The ns location nsstore gets the server's port and the user and password the server was
        // started with.
        File.WriteAllText(config, $"ns:\n  nsstore:\n    endpoint: http://127.0.0.1:{port}\n    user: testkey\n    password: s3cret\n");
        // names that sort between the synced folder and its end, beside it
        Directory.CreateDirectory(Path.Combine(nsDir, "123", "sync(1)-2"));
        File.WriteAllText(Path.Combine(nsDir, "123", "sync(1)-2", "y.txt"), "y");
        File.WriteAllText(Path.Combine(nsDir, "123", "sync(1).txt"), "beside");
        RoundTrip("ns://nsstore/123/", "--config=" + config);
    }
}
