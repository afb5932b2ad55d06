/*
 * Finds the repository root and the built outputs, and starts and runs the programs the tests use.
 * StartProcess launches a background process, keeps draining its output and kills it with its
 * children when the test process exits. WaitFor and WaitForPort poll every 100 ms for a ready file
 * or a listening port. Run starts a built console under dotnet with the Axis server's proxy, CA
 * and token in its environment, then the caller's variables, and returns its exit code with stdout
 * and stderr. The Axis server starts on first use of AxisStub, once per test run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Solid.Tests;

/// <summary>
/// Starts the stand-ins from stubs/ once per test run and runs the built programs against them.
/// </summary>
public static class StandIns
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Test output sits in bin/&lt;configuration&gt;/&lt;framework&gt;/, so the parent folder's
    /// name is the build configuration, for example Debug, which is reused to find other projects'
    /// outputs.
    /// </summary>
    static readonly string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Lazy makes the Axis server start only when a test first needs it, and only once.
    /// </summary>
    static readonly Lazy<Axis> axis = new(() => new Axis());

    public static Axis AxisStub => axis.Value;

    static string FindRoot()
    {
        // Walks up from the test output folder until one holds Solid.sln; with none above, Parent
        // eventually becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Solid.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free loopback port, and stopping the listener
        // releases it for the caller to pass on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The built output of a project, e.g. Dll("stubs/timestamp", "Solid.Stubs.Timestamp").</summary>
    public static string Dll(string folder, string name) => Path.Combine(Root, folder, "bin", configuration, "net10.0", name + ".dll");

    /// <summary>
    /// Runs a built dll under the dotnet host, with its arguments after the dll path.
    /// </summary>
    public static Process StartBackground(string dll, params string[] args) => StartProcess("dotnet", [dll, .. args]);

    /// <summary>Starts a stand-in that is ended when the test run ends.</summary>
    public static Process StartProcess(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        // Empty handlers plus BeginOutputReadLine keep the redirected pipes read, so a background
        // process that writes a lot does not block on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Kill(true) ends the whole process tree; errors, such as a process that has already
        // exited, are ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(true); } catch { } };
        return process;
    }

    public static void WaitFor(string file)
    {
        // Up to 300 tries of 100 ms, about 30 seconds, before the timeout.
        for (int i = 0; i < 300 && !File.Exists(file); i++) Thread.Sleep(100);
        if (!File.Exists(file)) throw new TimeoutException("Stand-in did not start: " + file);
    }

    public static void WaitForPort(int port)
    {
        for (int i = 0; i < 300; i++)
        {
            // A successful connect means something is listening; the connection is closed right
            // away.
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException($"nothing listens on {port}");
    }

    public class Axis
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("axis").FullName;
        /// <summary>
        /// Both ports are chosen when the object is built and passed to the server on its command
        /// line.
        /// </summary>
        public readonly int HttpsPort = FreePort(), ProxyPort = FreePort();
        /// <summary>
        /// Read again on each access from token.txt, which the server writes in Dir.
        /// </summary>
        public string Token => File.ReadAllText(Path.Combine(Dir, "token.txt")).Trim();

        public Axis()
        {
            StartBackground(Path.Combine(Root, "stubs", "axis", "bin", configuration, "net10.0", "Solid.Stubs.Axis.dll"),
                "--dir", Dir, "--https-port", HttpsPort.ToString(), "--proxy-port", ProxyPort.ToString());
            // The constructor returns only after the server has written its ready file in Dir.
            WaitFor(Path.Combine(Dir, "ready"));
        }

        /// <summary>Mints a token through the stand-in's test route (scope, exp, iss, aud, key=other).</summary>
        public string MintToken(string query)
        {
            // Certificate checks and the proxy are both skipped for this direct call to the
            // server's test route.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true, UseProxy = false };
            using var client = new HttpClient(handler);
            // The caller's query is appended after a fixed aud parameter.
            return client.GetStringAsync($"https://127.0.0.1:{HttpsPort}/_stub/token?aud=https://axis.ixtator-dev.com/&{query}").Result.Trim();
        }

        public void Apply(ProcessStartInfo info, string? token)
        {
            // The child's HTTPS traffic goes through the server's proxy port, except to loopback,
            // and SSL_CERT_FILE points it at the server's ca.pem.
            info.Environment["HTTPS_PROXY"] = $"http://127.0.0.1:{ProxyPort}";
            info.Environment["NO_PROXY"] = "localhost,127.0.0.1";
            info.Environment["SSL_CERT_FILE"] = Path.Combine(Dir, "ca.pem");
            // A null token takes the current one from token.txt; an empty string is passed on as
            // it is.
            info.Environment["SNXD_ACCESS_TOKEN"] = token ?? Token;
        }
    }

    public record Result(int ExitCode, string Output);

    /// <summary>
    /// Runs a built program against the sign-in stand-in. token: null for the stand-in's own token, "" for none.
    /// </summary>
    public static Result Run(string name, string[] args, string? stdin = null, string? token = null, string? workDir = null, IDictionary<string, string>? env = null)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            WorkingDirectory = workDir ?? Root,
        };
        // Dll(name, name) expects the project folder under Root to carry the program's own name.
        info.ArgumentList.Add(Dll(name, name));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        AxisStub.Apply(info, token);
        // Set after Apply, so the caller can override the proxy, CA or token variables.
        foreach (var kv in env ?? new Dictionary<string, string>()) info.Environment[kv.Key] = kv.Value;

        using var process = Process.Start(info)!;
        // Both pipes are read asynchronously before stdin is written or the exit is awaited, so a
        // large output cannot fill a pipe and stall the child.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEndAsync();
        if (stdin != null) process.StandardInput.Write(stdin);
        // stdin is closed even when nothing was written, so a program that reads to the end of its
        // input can go on.
        process.StandardInput.Close();
        // Waits up to 300,000 ms, five minutes, then kills the process tree and throws with the
        // program's name.
        if (!process.WaitForExit(300_000)) { process.Kill(true); throw new TimeoutException(name); }
        // stdout comes before stderr in the single output string.
        return new Result(process.ExitCode, stdout.Result + stderr.Result);
    }
}
