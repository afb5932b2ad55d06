/*
 * Holds process-wide values computed once, when the class is first touched: platform, OS
 * description, product version, a random session id, and settings read from AppConfig with their
 * defaults. Static initializers run in declaration order, so Platform is set before
 * GetOSDescription reads it. The config-backed values reflect whatever AppConfig holds at that
 * first access. Only ConcurrentRequests can change afterwards, and its setter normalizes the value
 * the same way as the initial read.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Solid.Common.Extensions;

namespace Solid.Common;

public static class AppConstants
{
    // setup non-configurable constants
    public static readonly PlatformID Platform = GetPlatform();
    public static readonly string OSDescription = GetOSDescription();
    public static readonly string ProductVersion = GetProductVersion();
    public static readonly string Session = Guid.NewGuid().ToString();
    // setup runtime configurable constants
    static private int concurrentRequests = IntToRequests(AppConfig.GetInt("app.concurrentRequests"));
    public static int ConcurrentRequests
    {
        set => concurrentRequests = IntToRequests(value);
        get => concurrentRequests;
    }
    public static readonly int StdinTimeout = AppConfig.GetInt("app.stdinTimeout", 30);
    public static readonly string SecretMask = AppConfig.GetString("app.secretMask", "<detected>");
    public static readonly string[] SecretFilters = AppConfig.GetStringArray("app.secretFilter", ["password", "secret"]);
    public static readonly int UpdateInterval = AppConfig.GetInt("app.updateInterval", 30);
    public static readonly int ExpirePadding = AppConfig.GetInt("app.expirePadding", 300);
    public static readonly int[] RetryDelay = AppConfig.GetIntArray("app.retryDelay", [0, 15, 30, 60]);

    /// <summary>
    /// PlatformID numbers Win32S, Win32Windows, Win32NT and WinCE from 0 to 3, so this covers every
    /// Windows value and excludes Unix and MacOSX.
    /// </summary>
    public static bool IsWindows { get => AppConstants.Platform <= PlatformID.WinCE; }

    private static PlatformID GetPlatform()
    {
        PlatformID result = Environment.OSVersion.Platform;
        // .Net9 maps MacOS as Unix
        if (result == PlatformID.Unix && RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Make it less confusing, MacOS is not Unix!
            result = PlatformID.MacOSX;
        }

        return result;
    }
    public static string GetEnvironmentVariable(string key)
    {
        var value = Environment.GetEnvironmentVariable(key);
        // An empty value counts as missing, so callers get either a non-empty string or
        // MissingEnvironmentVariableException.
        if (string.IsNullOrEmpty(value))
        {
            throw new MissingEnvironmentVariableException("Missing environment variable", key);
        }
        return value;
    }
    public static string GetUserHome()
    {
        try
        {
            // Any missing variable, such as HOMEPATH when HOMEDRIVE is set, sends the whole lookup
            // to the user profile folder below.
            return Platform == PlatformID.Unix || Platform == PlatformID.MacOSX ? GetEnvironmentVariable("HOME").FixSlash() : GetEnvironmentVariable("HOMEDRIVE") + GetEnvironmentVariable("HOMEPATH").FixSlash();
        }
        catch (MissingEnvironmentVariableException)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).FixSlash();
        }
    }

    /// <summary>
    /// 0 means one request per processor; a negative value is subtracted from the processor count
    /// with a floor of 1, so with 8 processors -2 gives 6 and -10 gives 1; positive values pass
    /// through.
    /// </summary>
    internal static int IntToRequests(int value)
    {
        if (value == 0)
        {
            return Environment.ProcessorCount;
        }
        else if (value < 0)
        {
            return Math.Max(Environment.ProcessorCount + value, 1);
        }
        return value;
    }

    static private string GetProductVersion()
    {
        Assembly? Assembly = Assembly.GetEntryAssembly();
        if (Assembly == null)
        {
            return string.Empty;
        }

        // Debug build may be x.y.z+[Git Commit SHA]
        // Release build is x.y.z
        if (Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is string Version && !string.IsNullOrEmpty(Version))
        {
            // Keeps the part before the first '+', so 1.2.3+abc becomes 1.2.3.
            return Version.Split('+', StringSplitOptions.None)[0];
        }
        // Use the more specific Assembly File value
        else if (Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version is string FileVersion && !string.IsNullOrEmpty(FileVersion))
        {
            return FileVersion;
        }
        // Shortern the assembly version
        return Assembly.GetName().Version?.ToString(3) ?? string.Empty;
    }

    static private string GetOSDescription()
    {
        string result = RuntimeInformation.OSDescription.Trim();
        // Unix here means non-macOS Unix, since GetPlatform already moved macOS to MacOSX.
        return Platform == PlatformID.Unix ? GetLinuxInfo(result) : result;
    }

    static private string GetLinuxInfo(string fallback)
    {
        // Falls back to the runtime's description when os-release or its PRETTY_NAME line can't be
        // read; the kernel release, or unknown, is appended either way.
        string info = TryReadFile("/etc/os-release", "PRETTY_NAME") ?? fallback;
        string version = TryReadFile("/proc/sys/kernel/osrelease")?.Trim() ?? "unknown";
        return info + " " + version;
    }

    static private string? TryReadFile(string path, string? key = null)
    {
        try
        {
            if (key == null)
            {
                return File.ReadAllText(path); // Fallback: return raw content
            }
            foreach (string line in File.ReadLines(path))
            {
                if (line.StartsWith(key + "=", StringComparison.Ordinal))
                {
                    // Splits on the first '=' only and strips surrounding quotes, so
                    // PRETTY_NAME="A B" yields A B.
                    return line.Split('=', 2)[1].Trim('"');
                }
            }
        }
        catch { }
        // Reached on any I/O error, or when no line starts with the key.
        return null;
    }
}
