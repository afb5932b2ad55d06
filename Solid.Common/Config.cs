/*
 * Holds a case-insensitive tree of settings merged from YAML or JSON files, from streams or from
 * dictionaries, and answers typed reads by dotted key. The tree is built lazily: the first read
 * through Items creates an empty root and runs the populate callback, which normally calls back
 * into Add and the getters. Every getter turns a missing key into its default. A conversion or
 * lookup failure becomes a ConfigValueException passed to the error handler, and the getter then
 * returns its default, so reads don't throw. Reset drops the tree so the next read repopulates.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using YamlDotNet.Serialization;

using Solid.Common.Extensions;
using Solid.Common.Json;
using Solid.Common.Yaml;

namespace Solid.Common;

public class Config
{
    private Uri rootUri;
    private IDictionary<string, object>? rootConfig;
    private readonly System.Action? populate = null;
    private readonly System.Action<System.Collections.Generic.IDictionary<string, object>>? errorHandler = null;

    public Config(System.Action? populate = null, System.Action<System.Collections.Generic.IDictionary<string, object>>? errorHandler = null)
    {
        // Default to the binary directory
        this.RootUri = new Uri(AppContext.BaseDirectory);
        this.populate = populate;
        this.errorHandler = errorHandler;
    }

    public void Reset()
    {
        rootConfig = null;
    }

    public Uri RootUri
    {
        get { return rootUri; }
        set
        {
            // Once loaded, the root can't change; Reset clears rootConfig and allows it again.
            if (rootConfig != null)
            {
                throw new System.InvalidOperationException("Cannot set root location after loading");
            }
            rootUri = value;
        }
    }

    private IDictionary<string, object> Items
    {
        get
        {
            // Monitor locks are re-entrant, so populate can read settings on the same thread,
            // while other threads wait until population ends.
            lock (RootUri)
            {
                if (rootConfig == null)
                {
                    // Ensure immediate population
                    rootConfig = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // The empty root is assigned before populate runs, so reads made by populate
                    // see a non-null root and don't restart population; Add then merges into it.
                    try
                    {
                        this.populate?.Invoke();
                    }
                    catch (System.Exception ex)
                    {
                        // A populate failure is reported, and the root keeps whatever was merged
                        // before the failure.
                        this.errorHandler?.Invoke(ex.ToDictionary());
                    }
                }
            }

            return rootConfig;
        }
    }
    public void Add(Uri configPath, Stream configStream)
    {
        try
        {
            IDictionary<string, object>? rhs;
            using (StreamReader reader = new StreamReader(configStream))
            {
                // The format follows the path: a .yaml ending in any case is read as YAML,
                // anything else as JSON.
                if (configPath.OriginalString.EndsWith(".yaml", StringComparison.InvariantCultureIgnoreCase))
                {
                    IDeserializer deserializer = new DeserializerBuilder()
                    .WithNodeTypeResolver(new DictionaryTypeResolver(true))
                    .Build();
                    rhs = deserializer.Deserialize<Dictionary<string, object>>(reader);
                }
                else
                {
                    // Just handle it as the json
                    JObject? jobject = (JsonSerializerEx.LoadString(reader.ReadToEnd().Trim(), null)) as JObject;
                    // A JSON document whose top level isn't an object gives null here.
                    rhs = jobject?.ToDictionary(true);
                }

                // No error on null/empty
                Add(rhs);
            }
        }
        catch (System.Exception inner)
        {
            // Every read or parse failure is wrapped with the path, so callers know which source
            // failed.
            throw new ConfigLoadException("Failed to load config", configPath, inner);
        }
    }

    public void Add(Uri configPath)
    {
        // ToReadableStream runs outside the wrapping try, so failures while opening the stream
        // surface without ConfigLoadException.
        using (Stream? configStream = configPath.ToReadableStream())
        {
            Add(configPath, configStream);
        }
    }

    public void Add(IDictionary<string, object> rhs)
    {
        // Merges with the Overwrite flag into a case-insensitive dictionary that replaces
        // rootConfig; this bypasses Items, so it doesn't trigger population.
        rootConfig = Merge.ToDictionary(rootConfig, rhs, MergeFlags.Overwrite, StringComparer.OrdinalIgnoreCase);
    }

    private void KeyError(string key, System.Exception ex)
    {
        try
        {
            // Thrown and caught at once so the exception carries a stack trace before
            // ToDictionary; it is never rethrown, which leaves callers to return their default.
            throw new ConfigValueException("Invalid configuration", key, ex);
        }
        catch (ConfigValueException failure)
        {
            errorHandler?.Invoke(failure.ToDictionary());
        }
    }
    /// <summary>
    /// Walks the tree one dot segment at a time, and a segment not found is kept as a prefix and
    /// joined to the next, so keys that themselves contain dots still match. For a.b.c with the
    /// root holding "a.b", "a" misses, "a.b" hits, and c is read under it. A non-dictionary
    /// mid-path, a null value or a prefix still unmatched at the end gives null.
    /// </summary>
    private object? FindByPath(string key)
    {
        object? node = Items;
        string[] keys = key.Split('.');
        string prefix = string.Empty;
        foreach (string segment in keys)
        {
            if (node is not IDictionary<string, object> dict)
            {
                return null;
            }

            if (dict.TryGetValue(prefix + segment, out object? result))
            {
                node = result;
                prefix = string.Empty;
            }
            else
            {
                prefix = prefix + segment + ".";
            }
        }

        return node == null || prefix.Length > 0 ? null : node;
    }

    public string[] GetStringArray(string key, string[]? defaultValue = null)
    {
        try
        {
            // A missing key yields a one-element array holding an empty string unless a default is
            // given.
            defaultValue ??= [string.Empty];
            var value = FindByPath(key);
            if (value == null)
            {
                return defaultValue;
            }

            if (value is List<object> list)
            {
                // A long form list comes as an array now (Github and Yaml)
                var result = new List<string>();
                foreach (var item in list)
                {
                    result.Add(item.ToString()!);
                }
                return [.. result];
            }
            else if (value is string commaList)
            {
                // Make comma lists work as expected
                return Array.ConvertAll(commaList.Split(','), s => s.Trim());
            }

            return [value.ToString()!];
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue!;
        }
    }

    public string GetString(string key, string defaultValue = "")
    {
        try
        {
            var result = FindByPath(key);
            if (result == null)
            {
                return defaultValue;
            }

            // Non-string sequences, such as YAML lists, are joined with no separator, so [a, b]
            // reads as ab.
            if (result is not string && result is System.Collections.IEnumerable items )
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in items)
                {
                    sb.Append(item.ToString());
                }
                return sb.ToString();
            }

            return result.ToString()!;
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public bool GetBool(string key, bool defaultValue = false)
    {
        try
        {
            // Bool and the numeric getters all parse the string form, using the default's own
            // string as the fallback; text such as yes fails Convert.ToBoolean, is reported, and
            // the default is returned.
            return Convert.ToBoolean(GetString(key, defaultValue.ToString()));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public int[] GetIntArray(string key, int[]? defaultValue = null)
    {
        try
        {
            // Defaults to [0] when no default is given.
            defaultValue ??= new int[1];
            var value = FindByPath(key);
            if (value == null)
            {
                return defaultValue;
            }

            // Lists are converted item by item, and a string such as "0, 15, 30" is split on
            // commas and trimmed to [0, 15, 30]; any bad element fails the whole read.
            if (value is List<object> list)
            {
                // A long form list comes as an array now (Github and Yaml)
                var result = new List<int>();
                foreach (var item in list)
                {
                    result.Add(Convert.ToInt32(item.ToString()));
                }
                return [.. result];
            }
            else if (value is string commaList)
            {
                // Make comma lists work as expected
                return Array.ConvertAll(commaList.Split(','), s => int.Parse(s.Trim()));
            }

            return [Convert.ToInt32(value)];
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue!;
        }
    }

    public int GetInt(string key, int defaultValue = default)
    {
        try
        {
            return Convert.ToInt32(GetString(key, defaultValue.ToString()!));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public uint GetUInt(string key, uint defaultValue = default)
    {
        try
        {
            return Convert.ToUInt32(GetString(key, defaultValue.ToString()!));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public long GetLong(string key, long defaultValue = default)
    {
        try
        {
            return Convert.ToInt64(GetString(key, defaultValue.ToString()!));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public ulong GetULong(string key, ulong defaultValue = default)
    {
        try
        {
            return Convert.ToUInt64(GetString(key, defaultValue.ToString()!));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public double GetDouble(string key, double defaultValue = default)
    {
        try
        {
            return Convert.ToDouble(GetString(key, defaultValue.ToString()!));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public float GetFloat(string key, float defaultValue = default)
    {
        try
        {
            return Convert.ToSingle(GetString(key, defaultValue.ToString()!));
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return defaultValue;
        }
    }

    public object? GetRaw(string key)
    {
        try
        {
            // Returns whatever object is stored at the path, such as a nested dictionary, without
            // conversion.
            return FindByPath(key);
        }
        catch (Exception ex)
        {
            KeyError(key, ex);
            return null;
        }
    }
}
