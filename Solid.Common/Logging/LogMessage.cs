/*
 * Represents one log or progress entry as an ordered key/value dictionary, Info, which the typed
 * properties Type, Time, Step, Message and Progress read and write under lowercase keys. Every
 * constructor runs through LogMessage(info), which stamps time, type, thread id and the calling
 * class; the other overloads then add a message, progress, type, exception data or caller info.
 * For output, FilterDictionary masks secret values, drops keys according to LogOutputFlags,
 * recurses into nested dictionaries and recases keys. ToString(flags) then either sorts and
 * serializes that copy as JSON or renders it as a one-line header plus an indented or minified
 * body.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Solid.Common.Extensions;

namespace Solid.Common.Logging
{
    public class LogMessage
    {
        /// <summary>
        /// Keys that Sort places first, in this order, ahead of all other keys.
        /// </summary>
        private static readonly string[] PriorityKeys = [ "time", "type", "step", "message", "progress" ];

        /// <summary>
        /// A dictionary of info in a human-readable, user-friendly format.
        /// </summary>
        public OrderedDictionary<string, object> Info;

        /// <summary>
        /// Message Type of Info.Type. Use instead of setting directly.
        /// </summary>
        public LogMessageType Type
        {
            // Stored as the enum's description string and parsed back on read; a message with no
            // "type" key reads as Info.
            get => Info.TryGetValue("type", out object value) ? value.ToString().FromDescriptionString<LogMessageType>() : LogMessageType.Info;
            set => Info["type"] = value.ToDescriptionString();
        }

        /// <summary>
        /// Time message is tracked at. Default constructor default sets this to UtcNow. Read value does not return null if not set.
        /// </summary>
        public DateTime Time
        {
            get => Info.TryGetValue("time", out object value) ? Convert.ToDouble(value).ToDateTime() : DateTime.UnixEpoch;
            set => Info["time"] = value.ToUnixTime();
        }

        /// <summary>
        /// Name of Step
        /// </summary>
        public string Step
        {
            // The lookup ignores key case, so a merged "Step" entry is found too, while the setter
            // writes lowercase "step"; a missing key yields an empty string.
            get => (Info.FirstOrDefault(x => string.Equals(x.Key, "step", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty).ToString();
            set => Info["step"] = value;
        }

        /// <summary>
        /// Message of Info.Message. Use instead of setting Info.Message directly
        /// </summary>
        public string Message
        {
            // Falls back to an "errorMessage" entry and then to an empty string; both lookups
            // ignore key case.
            get => (Info.FirstOrDefault(x => string.Equals(x.Key, "message", StringComparison.OrdinalIgnoreCase)).Value ?? Info.FirstOrDefault(x => string.Equals(x.Key, "errorMessage", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty).ToString();
            set => Info["message"] = value;
        }

        /// <summary>
        /// Progress of Info.Progress. Use instead of setting Info.Progress directly.
        /// </summary>
        public double? Progress
        {
            // Returns null rather than zero when no progress was recorded, which ToString uses to
            // leave out the percentage.
            get => Info.TryGetValue("progress", out object value) ? Convert.ToDouble(value) : null as double?;
            set => Info["progress"] = value;
        }

        /// <summary>
        /// Default constructor. Sets time, type, thread and calling class, then applies the values in 'info'.
        /// </summary>
        public LogMessage(IDictionary<string, object> info = null)
        {
            Info = new OrderedDictionary<string, object>();
            // Time and type are written before info is merged, so they are present even when info
            // supplies nothing.
            Time = DateTime.UtcNow;
            Type = LogMessageType.Info;

            Info["thread"] = Environment.CurrentManagedThreadId;
            // Walks the current stack to the first frame whose declaring type lies outside this
            // namespace and is not AsyncStatusExtensions, which skips Log and LogMessage frames so
            // the recorded class is the code that reported.
            StackFrame frame = new StackTrace().GetFrames().FirstOrDefault(f => f.GetMethod()?.DeclaringType is Type t && t.Namespace != typeof(LogMessage).Namespace && t != typeof(AsyncStatusExtensions));
            if (frame != null)
            {
                System.Reflection.MethodBase methBase = frame.GetMethod();
                if (methBase != null)
                {
                    // Reduces the full type name to a simple name: "Solid.App.Worker+Inner" loses
                    // the namespace to become "Worker+Inner", then loses everything from the first
                    // '+' to become "Worker", so nested types report their containing class.
                    string typeName = methBase.ReflectedType.ToString();
                    int lastPeriod = typeName.LastIndexOf('.');
                    if (lastPeriod > 0) typeName = typeName.Remove(0, lastPeriod + 1);
                    int firstPlus = typeName.IndexOf('+');
                    if (firstPlus > 0) typeName = typeName.Remove(firstPlus);

                    Info["class"] = typeName;
                }
            }

            // Caller info is merged only after the defaults are in place.
            Info.Merge(info, true);
        }

        /// <summary>
        /// Default message update constructor. Applies the values in 'info' to the newly created Info dictionary.
        /// </summary>
        /// <param name="message">Info Message member</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(string message, IDictionary<string, object> info = null) : this()
        {
            // this() receives no info, so info is merged here, after Message has been set.
            Message = message;
            Info.Merge(info, true);
        }

        /// <summary>
        /// Default progress update constructor. Applies the values in 'info' to the newly created Info dictionary.
        /// </summary>
        /// <param name="progress">Info Progress member</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(double progress, IDictionary<string, object> info = null) : this()
        {
            Progress = progress;
            Info.Merge(info, true);
        }

        /// <summary>
        /// Default message and progress update constructor. Applies the values in 'info' to the newly created Info dictionary.
        /// </summary>
        /// <param name="progress">Info Progress member</param>
        /// <param name="message">Info Message member</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(double progress, string message, IDictionary<string, object> info = null) : this(message, info)
        {
            // Set after this(message, info) has merged info, so the argument replaces any
            // "progress" entry from info.
            Progress = progress;
        }

        /// <summary>
        /// Default type constructor
        /// </summary>
        /// <param name="type">Info Type member</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(LogMessageType type, IDictionary<string, object> info = null) : this(info)
        {
            // Assigned after info is merged, so the type argument replaces any "type" entry from
            // info.
            Type = type;
        }

        /// <summary>
        /// Default type and value constructor. Applies the values in 'info' to the newly created Info dictionary.
        /// </summary>
        /// <param name="type">Info Type member</param>
        /// <param name="message">Info Message member</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(LogMessageType type, string message, IDictionary<string, object> info = null) : this(message, info)
        {
            Type = type;
        }

        /// <summary>
        /// Error handling constructor. Applies the values in 'info' to the newly created Info dictionary.
        /// </summary>
        /// <param name="type">Info Type member</param>
        /// <param name="ex">Exception object containing message and stack info</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(LogMessageType type, Exception ex, IDictionary<string, object> info = null) : this(info)
        {
            Type = type;
            // The exception's dictionary is merged last, after info and the type.
            Info.Merge(ex.ToDictionary(), true);
        }

        /// <summary>
        /// Error handling constructor. Applies the values in 'info' to the newly created Info dictionary.
        /// </summary>
        /// <param name="ex">Exception object containing message and stack info</param>
        /// <param name="info">Additional log args</param>
        public LogMessage(Exception ex, IDictionary<string, object> info = null) : this(LogMessageType.Error, ex, info) { }

        /// <summary>
        /// Default hashing function.
        /// </summary>
        /// <returns>Hash value</returns>
        public override int GetHashCode()
        {
            return Info.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Two messages compare by their Info dictionaries, which include the time and thread
            // stamped at construction.
            return obj is LogMessage other && Extensions.Dictionary.Equals<string, object>(Info, other.Info);
        }

        /// <summary>
        /// Returns a new, filtered and recased copy and leaves info untouched. Nested dictionaries
        /// and lists of dictionaries are filtered recursively with topLevel false, so thread and
        /// class are removed only at the top, and with stripBasicParams false, so nested entries
        /// keep keys such as message.
        /// </summary>
        public static Dictionary<string, object> FilterDictionary(IDictionary<string, object> info, LogOutputFlags outputFlags, bool topLevel = true, bool stripBasicParams = false)
        {
            Dictionary<string, object> dict;
            // Keeps the source comparer when info is a plain Dictionary, so a case-insensitive
            // source stays case-insensitive; other inputs get the default comparer.
            if (info is Dictionary<string, object> genDict) dict = new Dictionary<string, object>(genDict.Comparer);
            else dict = [];

            foreach (var kv in info)
            {
                var key = kv.Key;
                var val = kv.Value;

                // With PasswordHidden, a non-empty string value is replaced by SecretMask when its
                // key contains any SecretFilters entry, ignoring case; masking happens before the
                // key checks below.
                if (outputFlags.HasFlag(LogOutputFlags.PasswordHidden))
                {
                    if(val is string strval && !string.IsNullOrEmpty(strval))
                    {
                        foreach(string f in AppConstants.SecretFilters)
                        {
                            if (key.Contains(f, StringComparison.OrdinalIgnoreCase))
                            {
                                val = AppConstants.SecretMask;
                                break;
                            }
                        }
                    }
                }

                // Stack trace and error type are both shown only when the Stack flag is set.
                if (string.Compare(key, "StackTrace", true) == 0 && outputFlags.IsNotSet(LogOutputFlags.Stack)) continue;
                if (string.Compare(key, "ErrorType", true) == 0 && outputFlags.IsNotSet(LogOutputFlags.Stack)) continue;

                // Thread and class are stamped by the constructor, so they are dropped only at the
                // top level when their flags are off; nested keys with these names stay.
                if (topLevel && ((string.Compare(key, "Thread", true) == 0 && outputFlags.IsNotSet(LogOutputFlags.Thread)) || (string.Compare(key, "Class", true) == 0 && outputFlags.IsNotSet(LogOutputFlags.Class)))) continue;

                // The text form prints these values in its header, so stripBasicParams removes
                // them from the body to avoid printing them twice.
                if (stripBasicParams && (string.Compare(key, "Time", true) == 0 ||
                    string.Compare(key, "Type", true) == 0 ||
                    string.Compare(key, "Message", true) == 0 ||
                    string.Compare(key, "ErrorMessage", true) == 0 ||
                    string.Compare(key, "Progress", true) == 0 ||
                    string.Compare(key, "Step", true) == 0 ||
                    string.Compare(key, "StepProgress", true) == 0)) continue;

                // String-valued dictionaries are first copied to object values so the same
                // recursion applies; each branch yields new object dictionaries.
                if (val is IDictionary<string, object> subDict)
                    val = FilterDictionary(subDict, outputFlags, false);
                else if (val is IDictionary<string, string> subStrDict)
                    val = FilterDictionary(subStrDict.ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value), outputFlags, false);
                else if (val is IList<IDictionary<string, object>> subDictList)
                {
                    var dictRet = new List<IDictionary<string, object>>();
                    foreach (var subDict2 in subDictList)
                        dictRet.Add(FilterDictionary(subDict2, outputFlags, false));
                    val = dictRet;
                }
                else if (val is IList<IDictionary<string, string>> subStrDictList)
                {
                    var dictRet = new List<IDictionary<string, object>>();
                    foreach (var subStrDict2 in subStrDictList)
                        dictRet.Add(FilterDictionary(subStrDict2.ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value), outputFlags, false));
                    val = dictRet;
                }

                // Keys are recased after filtering: camelCase for JSON, PascalCase for text. If
                // two keys recase to the same name, Add throws ArgumentException.
                if (outputFlags.IsSet(LogOutputFlags.JSON)) key = key.ToCamelCase();
                else key = key.ToPascalCase();

                dict.Add(key, val);
            }

            return dict;
        }

        /// <summary>
        /// Renders the body below the header. With Minify, everything stays on one line and keys
        /// are dropped: {Count: 3, Tags: [a, b]} gives " - 3 - a, b". Otherwise each entry starts a
        /// new line as "Key: value", indented four spaces per depth, and nested dictionaries
        /// continue one level deeper.
        /// </summary>
        private static string ToStringInt(LogOutputFlags outputFlags, IDictionary<string, object> info, int depth = 0)
        {
            string indent = string.Empty;
            for (int i = 0; i < depth; ++i) indent += "    ";

            var builder = new StringBuilder();
            if (outputFlags.IsSet(LogOutputFlags.Minify))
            {
                foreach (var kv in info)
                {
                    // Nested dictionaries recurse. The enumerable test below excludes strings,
                    // which are IEnumerable and would otherwise be split into characters.
                    if (kv.Value is IDictionary<string, object> subdict)
                        builder.Append(ToStringInt(outputFlags, subdict, depth + 1));
                    else if (kv.Value is not string && kv.Value is IEnumerable subdictlist)
                    {
                        builder.Append(" - ");

                        bool first = true;
                        foreach (var obj in subdictlist)
                        {
                            if (obj is IDictionary<string, object> subDict)
                                builder.Append(ToStringInt(outputFlags, subDict, depth + 1));
                            else
                            {
                                if (first == false) builder.Append(", ");
                                builder.Append(obj.ToString());
                            }

                            first = false;
                        }
                    }
                    else if (kv.Value == null) builder.Append(" - ");
                    else builder.AppendFormat(" - {0}", kv.Value.ToString());
                }
            }
            else
            {
                foreach (var kv in info)
                {
                    builder.AppendLine();

                    if (kv.Value is IDictionary<string, object> subdict)
                    {
                        builder.AppendFormat("{0}{1}:", indent, kv.Key);
                        builder.Append(ToStringInt(outputFlags, subdict, depth + 1));
                    }
                    else if (kv.Value is not string && kv.Value is IEnumerable subdictlist)
                    {
                        builder.AppendFormat("{0}{1}:", indent, kv.Key);

                        bool first = true;
                        foreach (var obj in subdictlist)
                        {
                            if (obj is IDictionary<string, object> subDict)
                            {
                                // From the second dictionary in a list onward, a "--" line
                                // separates items so adjacent entries don't run together.
                                if(first == false)
                                {
                                    builder.AppendLine();
                                    builder.AppendFormat("{0}{1}--", indent, "    ");
                                }
                                builder.Append(ToStringInt(outputFlags, subDict, depth + 1));
                            }
                            else
                            {
                                // Each non-dictionary item gets its own line, indented one level
                                // deeper than its key.
                                builder.AppendLine();
                                builder.AppendFormat("{0}{1}{2}", indent, "    ", obj.ToString());
                            }
                            first = false;
                        }
                    }
                    else if (kv.Value == null) builder.AppendFormat("{0}{1}: ", indent, kv.Key);
                    else builder.AppendFormat("{0}{1}: {2}", indent, kv.Key, kv.Value.ToString());
                }
            }

            return builder.ToString();
        }

        public string ToString(LogOutputFlags outputFlags, IDictionary<string, object> info)
        {
            var builder = new StringBuilder();

            // The header reads this message's own Type, Step, Message and Progress, while the body
            // comes from the info argument; Type prints its enum name.
            builder.Append(Type);

            if (string.IsNullOrEmpty(Step) == false) builder.AppendFormat(" - {0}", Step);

            if (string.IsNullOrEmpty(Message) == false) builder.AppendFormat(" - {0}", Message);

            // Progress is a fraction truncated to a whole percent: 0.456 becomes 45.6, then prints
            // as " (45%)".
            if (Progress != null) builder.AppendFormat(" ({0}%)", (int)(Progress * 100));

            // Keys already shown in the header are stripped from the body, which starts at depth 1
            // so it is indented under the header.
            var filtered = FilterDictionary(info, outputFlags, stripBasicParams: true);
            if (filtered.Count > 0) builder.Append(ToStringInt(outputFlags, filtered, 1));
            return builder.ToString();
        }

        /// <summary>
        /// Rebuilds nested dictionaries in key order and lists item by item; an existing
        /// OrderedDictionary is returned unchanged, keeping its order. Strings pass through because
        /// IEnumerable&lt;char&gt; is not an IEnumerable&lt;object&gt;.
        /// </summary>
        private static object SortValue(object value)
        {
            if (value is OrderedDictionary<string, object>)
                return value;
            else if (value is IEnumerable<KeyValuePair<string, object>> dictValue)
            {
                var ordDict = new OrderedDictionary<string, object>();
                foreach (var kvp in dictValue.OrderBy(kv => kv.Key))
                    ordDict.Add(kvp.Key, SortValue(kvp.Value));
                return ordDict;
            }
            else if (value is IEnumerable<object> objectEnum)
            {
                var newList = new List<object>();
                foreach (var item in objectEnum)
                    newList.Add(SortValue(item));
                return newList;
            }
            else return value;
        }

        /// <summary>
        /// Builds the JSON key order: priority keys present in dict come first in PriorityKeys
        /// order, then all other keys in default string order, each value sorted through SortValue.
        /// </summary>
        public static OrderedDictionary<string, object> Sort(IDictionary<string, object> dict)
        {
            var ret = new OrderedDictionary<string, object>();

            foreach (string key in PriorityKeys.Where(dict.ContainsKey))
            {
                ret.Add(key, SortValue(dict[key]));
            }

            // PriorityKeys.Contains matches exact spelling, so only keys written exactly as in
            // PriorityKeys are left out of this pass.
            foreach (var kv in dict.Where(kv => PriorityKeys.Contains(kv.Key) == false).OrderBy(kv => kv.Key))
            {
                ret.Add(kv.Key, SortValue(kv.Value));
            }

            return ret;
        }

        /// <summary>
        /// Filters Info first. JSON output is sorted and serialized indented, or on one line with
        /// Minify. Text output goes to the header overload, which filters again with
        /// stripBasicParams.
        /// </summary>
        public string ToString(LogOutputFlags outputFlags)
        {
            var filtered = FilterDictionary(Info, outputFlags);
            if (outputFlags.IsSet(LogOutputFlags.JSON))
                return JsonConvert.SerializeObject(Sort(filtered), outputFlags.IsSet(LogOutputFlags.Minify) ? Formatting.None : Formatting.Indented);
            else
                return ToString(outputFlags, filtered);
        }
    }
}
