/*
 * Exposes one process-wide Config through static getters and fills it on first read. The first
 * read loads solid.config.yaml and solid.config.json from RootUri, then a per-user machine config.
 * Errors raised before Load are held in a list and replayed to the handler that Load receives;
 * after that they go straight to it. Reset drops the loaded values and the held errors, so the
 * next read repopulates. RootUri must be set before the first read, because Config rejects changes
 * once it has loaded.
 */
using System.Collections.Generic;
using System.Net.Http;
using Solid.Common.Extensions;

namespace Solid.Common;

public static class AppConfig
{
    /// <summary>
    /// Forwards to the shared Config, whose setter throws InvalidOperationException once values
    /// have been loaded.
    /// </summary>
    public static System.Uri RootUri { get { return parent.RootUri; } set { parent.RootUri = value; } }
    public static System.Action<IDictionary<string, object>>? ErrorHandler { get; private set; } = null;

    /// <summary>
    /// Populate and ErrorProxy run from inside Config's lazy load, so any getter call here,
    /// including those AppConstants makes, can trigger them.
    /// </summary>
    static private readonly Config parent = new Config(Populate, ErrorProxy);
    static private bool loaded = false;
    static private readonly List<IDictionary<string, object>> cachedErrors = [];
    private static void ErrorProxy(IDictionary<string, object> failure)
    {
        if (loaded)
        {
            ErrorHandler?.Invoke(failure);
        }
        else
        {
            // There is no handler to report to yet, so failures are kept and Load replays them in
            // arrival order.
            cachedErrors.Add(failure);
        }
    }
    private static void Populate()
    {
        // When both files exist both are merged, the yaml first; a failure in either leaves
        // Populate at once, so the machine config is then not read.
        List<string> options = ["solid.config.yaml", "solid.config.json"];
        foreach (string option in options)
        {
            Uri fp = RootUri.Join(option);
            if (System.IO.File.Exists(fp.LocalPath))
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(fp.LocalPath))
                {
                    parent.Add(fp, stream);
                }
            }
        }

        // This read happens mid-population, so it sees what the root files just merged; setting
        // app.machineConfig to an empty string there skips the machine config.
        string user_config = AppConfig.GetString("app.machineConfig", "${{pathJoin(userHome(), '.snxd', 'solid.config.yaml')}}");
        if (!string.IsNullOrEmpty(user_config))
        {
            // Only FileNotFoundException is swallowed; any other failure leaves Populate and
            // reaches the error handler through Config's lazy load.
            try
            {
                Uri fp = new Uri(user_config.ExpandExpression(Solid.Common.Expression.ExpressionFunctionFlags.Directory, null).FixUrlSlash(false));
                if (fp.IsSupported())
                {
                    parent.Add(fp);
                }
            }
            catch (System.IO.FileNotFoundException) { }
        }
    }

    public static void Reset()
    {
        loaded = false;
        parent.Reset();
        cachedErrors.Clear();
    }

    public static void Load(System.Action<IDictionary<string, object>>? errorHandler)
    {
        // If no getter has run yet, reading a key here triggers population.
        if (!string.IsNullOrEmpty(GetString("proxy.address")))
        {
            // Awaiting this issue to resolve https://github.com/dotnet/runtime/issues/93611
            HttpClient.DefaultProxy = new ProxyCredentials();
        }
        ErrorHandler = errorHandler;
        foreach (IDictionary<string, object> failure in cachedErrors)
        {
            errorHandler?.Invoke(failure);
        }
        cachedErrors.Clear();
        loaded = true;
    }

    public static void Add(System.Uri configPath)
    {
        parent.Add(configPath);
    }

    public static void Add(IDictionary<string, object> rhs)
    {
        parent.Add(rhs);
    }

    public static string[] GetStringArray(string key, string[]? defaultValue = null)
    {
        return parent.GetStringArray(key, defaultValue);
    }

    public static string GetString(string key, string defaultValue = "")
    {
        return parent.GetString(key, defaultValue);
    }

    public static bool GetBool(string key, bool defaultValue = false)
    {
        return parent.GetBool(key, defaultValue);
    }

    public static int[] GetIntArray(string key, int[]? defaultValue = null)
    {
        return parent.GetIntArray(key, defaultValue);
    }

    public static int GetInt(string key, int defaultValue = 0)
    {
        return parent.GetInt(key, defaultValue);
    }

    public static uint GetUInt(string key, uint defaultValue = 0)
    {
        return parent.GetUInt(key, defaultValue);
    }

    public static long GetLong(string key, long defaultValue = 0L)
    {
        return parent.GetLong(key, defaultValue);
    }

    public static ulong GetULong(string key, ulong defaultValue = 0L)
    {
        return parent.GetULong(key, defaultValue);
    }


    public static double GetDouble(string key, double defaultValue = 0.0)
    {
        return parent.GetDouble(key, defaultValue);
    }


    public static float GetFloat(string key, float defaultValue = 0.0F)
    {
        return parent.GetFloat(key, defaultValue);
    }

    public static object? GetRaw(string key)
    {
        return parent.GetRaw(key);
    }
}
