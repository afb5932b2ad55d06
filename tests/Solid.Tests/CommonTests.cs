/*
 * Exercises the startup pieces shared by the programs, in process. It covers AppConfig loading
 * from YAML and JSON, expression expansion with variables and functions, the JSON, URI and
 * property helpers, endian-aware struct reading, byte-size parsing, and log output through
 * ConsoleProgram's progress handler. The log tests go through a nested Program class that sets the
 * static output flags and captures Console.Out around one handler call. The last test runs the
 * JWKS console as a process to check help output and JSON logging.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Solid.Common;
using Solid.Common.Expression;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Xunit;

namespace Solid.Tests;

/// <summary>The start path shared by every program: config, expressions, log output (007 Solid.Common).</summary>
public class CommonTests
{
    /// <summary>
    /// Derives from ConsoleProgram only to reach its static ProgressOutputFlags and
    /// ProgressHandler.
    /// </summary>
    class Program : ConsoleProgram
    {
        public static string Print(LogOutputFlags flags, LogMessage message)
        {
            ProgressOutputFlags = flags;
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            // The finally block puts the previous writer back even if the handler throws, so later
            // console output is not captured here.
            try { ProgressHandler(null!, message); }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }
    }

    [Fact]
    public void ConfigFilesInYamlAndJsonReachAppConfig()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "a.yaml"), "test:\n  yaml: from-yaml\n  shared: yaml\n");
        File.WriteAllText(Path.Combine(dir, "b.json"), "{\"test\": {\"json\": 42, \"shared\": \"json\"}}");

        // Files are added in order, a.yaml then b.json. Both set test.shared, and the value read
        // back is the later JSON one.
        AppConfig.Add(new Uri(Path.Combine(dir, "a.yaml")));
        AppConfig.Add(new Uri(Path.Combine(dir, "b.json")));

        Assert.Equal("from-yaml", AppConfig.GetString("test.yaml"));
        Assert.Equal(42, AppConfig.GetInt("test.json"));
        Assert.Equal("json", AppConfig.GetString("test.shared"));
    }

    [Fact]
    public void DirectoryExpressionExpands()
    {
        var expanded = "cache at ${{pathJoin(userHome(), '.snxd', 'cache')}}".ExpandExpression(ExpressionFunctionFlags.Directory, null);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Under the Directory flag, pathJoin and userHome expand to the same path that
        // Path.Combine gives from the user profile folder.
        Assert.Equal("cache at " + Path.Combine(home, ".snxd", "cache"), expanded);
        // a backslash stays unless an expression follows it
        Assert.Equal(@"C:\$Recycle.Bin ${{x}}", @"C:\$Recycle.Bin \${{x}}".ExpandExpression(ExpressionFunctionFlags.Directory, null));
    }

    [Fact]
    public void ExpressionReadsNestedVariablesAndFunctions()
    {
        var variables = new Dictionary<string, object> { { "target", new Dictionary<string, object> { { "digest", "abcdef" } } } };
        // Dotted names walk nested dictionaries: target.digest is abcdef, so left(target.digest,
        // 3) gives abc.
        Assert.Equal("abc", "${{left(target.digest, 3)}}".ExpandExpression(ExpressionFunctionFlags.None, variables));
        // Comparison results print as True and False.
        Assert.Equal("True False True", "${{null != 'v1'}} ${{null != null}} ${{target.digest != null}}".ExpandExpression(ExpressionFunctionFlags.None, variables));

        // a float variable keeps its fraction; a "!" without "=" is refused, not dropped
        Assert.Equal("1.5", "${{ratio}}".ExpandExpression(ExpressionFunctionFlags.None, new Dictionary<string, object> { { "ratio", 1.5f } }));
        // Only != is accepted; a lone ! must throw ExpressionException.
        Assert.Throws<ExpressionException>(() => "${{!true}}".ExpandExpression(ExpressionFunctionFlags.None, variables));

        // numbers and booleans in an expanded dictionary or list stay as they are
        var expanded = Expression.ExpandDictionary(ExpressionFunctionFlags.None,
            new Dictionary<string, object> { { "count", 3 }, { "list", new List<object> { true, "left(target.digest, 2)" } } }, variables);
        // Non-string values pass through unchanged. The string left(target.digest, 2) is evaluated
        // as an expression even without ${{ }}, which gives ab.
        Assert.Equal(3, expanded["count"]);
        Assert.Equal(new List<object> { true, "ab" }, expanded["list"]);
    }

    [Fact]
    public void HelpersKeepPlainValues()
    {
        // JSON arrays hold plain values, as objects do
        var json = JObject.Parse("{\"list\": [\"a\", 1]}").ToDictionary();
        // Integers from JSON come back as long, hence 1L.
        Assert.Equal(new object[] { "a", 1L }, json["list"]);

        // a relative location that the converter wrote is read back
        var converter = new JsonUriConverter();
        var relative = new Uri("pieces/a.bin", UriKind.Relative);
        // The Uri is serialized and then deserialized with the converter, and the relative Uri
        // must come back equal.
        Assert.Equal(relative, Newtonsoft.Json.JsonConvert.DeserializeObject<Uri>(Newtonsoft.Json.JsonConvert.SerializeObject(relative, converter), converter));

        // properties the target lacks are skipped
        var builder = new UriBuilder();
        // UriBuilder has no Size property, so only Host is copied, and no exception is thrown.
        builder.CopyProperties(new { Host = "example.com", Size = 3 });
        Assert.Equal("example.com", builder.Host);

        // a struct is not read past the end of the data
        using var reader = new BinaryReader(new MemoryStream(new byte[] { 0xcf, 0xfa, 0xed, 0xfe }));
        // Four bytes are fewer than a MACH_HEADER needs, and CommandCount, which lies past them,
        // reads as 0.
        Assert.Equal(0u, reader.ReadStruct<Solid.MachO.MACH_HEADER>().CommandCount);
    }

    /// <summary>
    /// Pack = 1 keeps the two uints adjacent, 8 bytes per Pair, so field offsets match the raw
    /// data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Pair
    {
        [Endian(Endianness.BigEndian)] public uint Big;
        public uint Plain;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Nested
    {
        public Pair Host;
        [Endian(Endianness.BigEndian)] public Pair Big;
        /// <summary>
        /// An array of two Pairs, all big endian. Together with Host and Big, Nested takes 32
        /// bytes.
        /// </summary>
        [Endian(Endianness.BigEndian), MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public Pair[] BigArray;
    }

    [Fact]
    public void ReadStructSwapsNestedFieldsByTheirOwnEndianness()
    {
        // every uint is 01 02 03 04; only Host.Plain is little endian
        var data = Enumerable.Repeat(new byte[] { 1, 2, 3, 4 }, 8).SelectMany(b => b).ToArray();
        // Little endian is the default, and an Endian attribute on a field or on the field that
        // encloses it overrides it.
        var nested = data.ToStruct<Nested>(Endianness.LittleEndian);
        // Host.Plain has no attribute at any level, so 01 02 03 04 reads as 0x04030201. Host.Big
        // carries its own attribute and reads as 0x01020304.
        Assert.Equal((0x01020304u, 0x04030201u), (nested.Host.Big, nested.Host.Plain));
        // The attribute on Big covers both members of the nested Pair, Plain included.
        Assert.Equal((0x01020304u, 0x01020304u), (nested.Big.Big, nested.Big.Plain));
        Assert.All(nested.BigArray, p => Assert.Equal((0x01020304u, 0x01020304u), (p.Big, p.Plain)));
    }

    [Fact]
    public void SizesTakeAFractionAndWritersSeekPastTwoGigabytes()
    {
        // 1.5GB is 1.5 × 1024³ = 1 610 612 736 bytes, or 1536 MiB. The lowercase 4mb shows that
        // units ignore case.
        Assert.Equal(1536L * 1024 * 1024, "1.5GB".ToByteSize());
        Assert.Equal(4L * 1024 * 1024, "4mb".ToByteSize());

        using var writer = new BinaryWriter(new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose));
        // 5 << 30 is 5 GiB, past int.MaxValue, so Seek must return the full long offset.
        // DeleteOnClose removes the temp file when the writer is disposed.
        Assert.Equal(5L << 30, writer.Seek(5L << 30, SeekOrigin.Begin));
    }

    [Fact]
    public void LogMessagePrintsAsTextAndJsonAndHidesSecrets()
    {
        var message = new LogMessage(LogMessageType.Warning, "hello", new Dictionary<string, object> { { "Count", 3 }, { "Password", "hunter2" } });

        // PasswordHidden keeps the Password value out of the text, while other info such as Count
        // prints as Name: value.
        var text = Program.Print(LogOutputFlags.PasswordHidden, message);
        Assert.StartsWith("Warning - hello", text);
        Assert.Contains("Count: 3", text);
        Assert.DoesNotContain("hunter2", text);

        // In JSON mode the type prints in upper case and info keys in lower case, so Count becomes
        // count.
        var json = JObject.Parse(Program.Print(LogOutputFlags.PasswordHidden | LogOutputFlags.JSON, message));
        Assert.Equal("WARNING", json["type"]!.ToString());
        Assert.Equal("hello", json["message"]!.ToString());
        Assert.Equal(3, (int)json["count"]!);

        // the class is the one that made the message, through any constructor
        Assert.Equal(nameof(CommonTests), new LogMessage("made here").Info["class"]);
        // Both constructors record the calling class's name under class.
        Assert.Equal(nameof(CommonTests), new LogMessage(LogMessageType.Debug).Info["class"]);
    }

    [Fact]
    public void DebugLinesAreDroppedUnlessAsked()
    {
        var message = new LogMessage(LogMessageType.Debug, "detail");
        // The json setting leaves debug messages out, so nothing is printed; the debug setting
        // prints them.
        Assert.Equal(string.Empty, Program.Print(ConsoleProgram.ConvertOutputFlags("json"), message));
        Assert.Contains("detail", Program.Print(ConsoleProgram.ConvertOutputFlags("debug"), message));
    }

    [Fact]
    public void UnifiedProgressWeighsSteps()
    {
        var seen = new List<LogMessage>();
        // Every weighted message reaches this callback and is collected.
        var progress = new UnifiedProgress((_, m) => seen.Add(m));
        // Each step adds the weights of the earlier steps to its local progress times its own
        // weight.
        progress.AddStep("Copying", 0.9);
        progress.AddStep("Deleting", 0.1);
        progress.SetStep("Copying");
        ((IProgress<LogMessage>)progress).Report(new LogMessage(0.5));
        progress.SetStep("Deleting");
        ((IProgress<LogMessage>)progress).Report(new LogMessage(0.5));
        var stopInfo = new Dictionary<string, object>();
        progress.StepsComplete(stopInfo);

        // Copying at 0.5 gives 0 + 0.5 × 0.9 = 0.45.
        Assert.Contains(seen, m => m.Step == "Copying" && Math.Abs(m.Progress!.Value - 0.45) < 1e-9);
        // Deleting at 0.5 gives 0.9 + 0.5 × 0.1 = 0.95.
        Assert.Contains(seen, m => m.Step == "Deleting" && Math.Abs(m.Progress!.Value - 0.95) < 1e-9);
        var steps = (IDictionary<string, object>)stopInfo["Steps"];
        // StepsComplete stores the step names under Steps, in the order they were added.
        Assert.Equal(new[] { "Copying", "Deleting" }, steps.Keys);
    }

    [Fact]
    public void HelpListsEveryOptionSetAndLogsAsJson()
    {
        // --help ends the program with exit code 1.
        var result = StandIns.Run("Solid.JWKS.ConsoleApp", ["--help", "--log=json"], token: "");
        Assert.Equal(1, result.ExitCode);
        foreach (var option in new[] { "--source", "--target", "--add", "--delete", "--config", "--log", "--help" })
            Assert.Contains(option, result.Output);
        // The closing STOP message is also printed as JSON.
        Assert.Contains("\"type\": \"STOP\"", result.Output);
    }
}
