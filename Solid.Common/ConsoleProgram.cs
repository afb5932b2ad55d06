/*
 * Static base for console tools: a derived program registers Mono.Options sets and then calls Run.
 * Run checks the command line, logs environment details, loads extra configuration files, obtains
 * and checks an access token, runs the tool body and exits the process. Sets added as active are
 * merged as no-op placeholders into one combined set, so VerifyArguments can reject any argument
 * that none of them recognizes; each set's real handlers fire when it is merged. Option names are
 * normalized, so case, underscores and inner dashes do not matter. All state is static and shared,
 * so sets must be added before Run reaches VerifyArguments, which runs right after startFunc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Mono.Options;
using Solid.Common.Auth;
using Solid.Common.Extensions;
using Solid.Common.Logging;

namespace Solid.Common
{
    public class ConsoleProgram
    {
        /// <summary>
        /// Replaced by the --log value through ConvertOutputFlags. It decides whether debug
        /// messages print and how the error is filtered in the stop report.
        /// </summary>
        protected static LogOutputFlags ProgressOutputFlags { get; set; } = LogOutputFlags.PasswordHidden;

        /// <summary>
        /// Sink for every report in this class; Run also installs it as the global progress, and
        /// ProgressHandler prints each message.
        /// </summary>
        protected static ConsoleProgress<LogMessage> Progress { get; set; } = new UniqueConsoleProgress<LogMessage>(ProgressHandler);

        /// <summary>
        /// Read only when AccessToken is first evaluated, so a replacement must be made before
        /// then. After RefreshAccessToken, RefreshPopulateAccessToken is used instead.
        /// </summary>
        protected static Func<AxisAccessToken> PopulateAccessToken { get; set; } = DefaultPopulateAccessToken;

        /// <summary>
        /// Every registered set keyed by its display name, used by ShowHelp; a second set under an
        /// existing name makes Dictionary.Add throw.
        /// </summary>
        private static readonly Dictionary<string, OptionSet> allOptionSets = new Dictionary<string, OptionSet>();
        /// <summary>
        /// Holds the prototypes of all active sets with empty handlers and is used only to find
        /// unrecognized arguments.
        /// </summary>
        private static readonly OptionSet activeOptions = new OptionSet();
        /// <summary>
        /// Filled once per --config occurrence, in command-line order; Run resolves each path
        /// against the current directory.
        /// </summary>
        protected static readonly List<string> configExtensions = new List<string>();
        private static readonly object accessTokenLock = new object();
        /// <summary>
        /// The lambda reads PopulateAccessToken when it is first evaluated, not when this field is
        /// initialized. RefreshAccessToken replaces this instance.
        /// </summary>
        private static Lazy<AxisAccessToken> accessTokenLazy = new Lazy<AxisAccessToken>(() => PopulateAccessToken());
        /// <summary>
        /// Endpoint of the token being replaced, shown in the prompt that asks for a new one.
        /// </summary>
        private static string PreviousAccessTokenEndpoint = string.Empty;
        /// <summary>
        /// Serializes console reads so only one read is pending at a time.
        /// </summary>
        private static readonly object readLineLock = new object();

        protected static bool Help { get; set; } = false;

        public static IDictionary<string, object> SystemParams { get; set; } = null;

        public static IDictionary<string, object> ApplicationParams { get; set; } = null;

        protected static readonly OptionSet sharedOptions = new OptionSet
        {
            { "config=", "path to additional configuration file", v => configExtensions.Add(v) },
            { "log=", "log options (json,stack,thread,debug,minify)", v => ProgressOutputFlags = ConvertOutputFlags(v) },
        };

        protected static readonly OptionSet helpOptions = new OptionSet
        {
            { "help|?", "show this message", v => Help = v != null },
        };

        /// <summary>
        /// Set once a timed-out read is abandoned: the background Console.ReadLine may still be
        /// waiting and would take the next line. Every later timed ReadLine therefore fails at
        /// once.
        /// </summary>
        private static bool stdinIsPoisoned = false;

        public static AxisAccessToken AccessToken
        {
            get
            {
                // Keeps a read of the value from interleaving with RefreshAccessToken swapping the
                // Lazy instance.
                lock (accessTokenLock)
                {
                    return accessTokenLazy.Value;
                }
            }
        }

        public static string GetEnvironmentVariable(string key, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(key) ?? defaultValue;
        }

        /// <summary>
        /// Prints each message using the current output flags; Debug-type messages are dropped
        /// unless the debug log option was given.
        /// </summary>
        protected static void ProgressHandler(object sender, LogMessage status)
        {
            if (ProgressOutputFlags.IsNotSet(LogOutputFlags.Debug) && status.Type == LogMessageType.Debug)
            {
                return;
            }

            Console.WriteLine(status.ToString(ProgressOutputFlags));
        }

        /// <summary>
        /// Passed to AppConfig.Load so configuration problems are logged as warnings instead of
        /// ending the run.
        /// </summary>
        protected static void AppConfigError(IDictionary<string, object> failure)
        {
            ((IProgress<LogMessage>)Progress).Report(LogMessageType.Warning, failure);
        }

        /// <summary>
        /// Uses the given array when it is not null; otherwise uses the process arguments minus
        /// element 0, which is the executable path.
        /// </summary>
        protected static List<string> GetArgumentList(string[] args = null)
        {
            return (args ?? Environment.GetCommandLineArgs().Skip(1)).ToList();
        }

        /// <summary>
        /// Example: "Output_Dir" and "output-dir" both become "outputdir".
        /// </summary>
        internal static string NormalizeOptionName(string name)
        {
            return name.Replace("_", "").Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Rewrites arguments so option names take their declared spelling, leaving values and
        /// unknown arguments untouched. Example with an option declared as output-dir=:
        /// --Output_Dir=x becomes --output-dir=x, and --OUTPUTDIR x becomes --output-dir followed
        /// by x.
        /// </summary>
        internal static List<string> NormalizeArgumentList(IEnumerable<string> args, OptionSet options)
        {
            var lookup = new Dictionary<string, Option>();

            foreach (Option option in options)
            {
                foreach (string name in option.GetNames())
                {
                    string normalized = NormalizeOptionName(name);

                    // Names that normalize to nothing are skipped, and the first option to claim a
                    // normalized name keeps it.
                    if (normalized.Length > 0 && !lookup.ContainsKey(normalized))
                    {
                        lookup[normalized] = option;
                    }
                }
            }

            var input = args.ToList();
            var result = new List<string>();

            for (int i = 0; i < input.Count; i++)
            {
                string arg = input[i];
                int dashes = 0;

                // Counts at most two leading dashes. A lone - or -- leaves an empty body and
                // passes through unchanged.
                while (dashes < arg.Length && dashes < 2 && arg[dashes] == '-')
                {
                    dashes++;
                }

                if (dashes == 0)
                {
                    result.Add(arg);
                }
                else
                {
                    string prefix = arg.Substring(0, dashes);
                    string body = arg.Substring(dashes);
                    // Either = or : starts an inline value; the separator and the value are kept
                    // verbatim in suffix.
                    int separator = body.IndexOfAny(new[] { '=', ':' });
                    string optionName = separator >= 0 ? body.Substring(0, separator) : body;
                    string suffix = separator >= 0 ? body.Substring(separator) : string.Empty;
                    string normalizedName = NormalizeOptionName(optionName);

                    if (normalizedName.Length == 0 || !lookup.TryGetValue(normalizedName, out Option match))
                    {
                        result.Add(arg);
                    }
                    else
                    {
                        result.Add(prefix + GetCanonicalName(match, normalizedName) + suffix);

                        // A required value given as the next argument is copied unchanged and
                        // skipped, so a value that starts with a dash is not treated as an option
                        // name.
                        if (separator < 0 && match.OptionValueType == OptionValueType.Required && i + 1 < input.Count)
                        {
                            result.Add(input[i + 1]);
                            i++;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the declared name whose normalized form matched, or the option's first name if
        /// none does.
        /// </summary>
        private static string GetCanonicalName(Option option, string normalized)
        {
            foreach (string name in option.GetNames())
            {
                if (NormalizeOptionName(name) == normalized)
                {
                    return name;
                }
            }

            return option.GetNames()[0];
        }

        protected static bool HasOptionSet(OptionSet options)
        {
            return allOptionSets.ContainsValue(options);
        }

        protected static void AddOptionSet(OptionSet options, string[] args = null)
        {
            AddOptionSet(string.Empty, true, options, args);
        }

        protected static void AddOptionSet(string name, OptionSet options, string[] args = null)
        {
            AddOptionSet(name, false, options, args);
        }

        /// <summary>
        /// Adding an already registered set does nothing. Only active sets are merged, and merging
        /// runs the set's handlers on the command line immediately; inactive sets appear only in
        /// help output.
        /// </summary>
        protected static void AddOptionSet(string name, bool active, OptionSet options, string[] args = null)
        {
            if (HasOptionSet(options))
            {
                return;
            }

            allOptionSets.Add(name, options);

            if (active)
            {
                MergeOptionSet(activeOptions, options, args);
            }
        }

        protected static void AddDefaultOptionSets()
        {
            AddOptionSet("shared", true, sharedOptions);
            AddOptionSet("help", true, helpOptions);
        }

        /// <summary>
        /// Adds each source prototype to the target with an empty handler, so the target recognizes
        /// the name without repeating its effect. The source set then parses the normalized
        /// arguments itself, which runs its real handlers. Arguments it does not know are ignored
        /// here and reported later by VerifyArguments. With no arguments at all, Help is forced on
        /// and nothing is parsed.
        /// </summary>
        protected static void MergeOptionSet(OptionSet targetOptions, OptionSet sourceOptions, string[] args = null)
        {
            foreach (Option option in sourceOptions)
            {
                if (!targetOptions.Contains(option))
                {
                    targetOptions.Add<string>(option.Prototype, option.Description, str => { });
                }
            }

            var argumentList = GetArgumentList(args);

            if (argumentList.Count == 0)
            {
                Help = true;
                return;
            }

            sourceOptions.Parse(NormalizeArgumentList(argumentList, sourceOptions));
        }

        protected static void VerifyArguments(string[] args = null)
        {
            // Parsing the combined set calls only the no-op handlers. Its return value lists the
            // arguments that no active set recognized.
            var argumentList = NormalizeArgumentList(GetArgumentList(args), activeOptions);
            var errors = new List<Exception>();

            foreach (string extra in activeOptions.Parse(argumentList))
            {
                // Each exception is thrown and caught so that it carries a stack trace before it
                // is reported.
                try
                {
                    throw new ArgumentException("Unrecognized argument", extra);
                }
                catch (Exception ex)
                {
                    errors.Add(ex);
                }
            }

            if (errors.Count > 0)
            {
                // A single error is rethrown with its captured trace instead of being wrapped;
                // several errors leave together as an AggregateException, which Run flattens.
                if (errors.Count == 1)
                {
                    ExceptionDispatchInfo.Capture(errors[0]).Throw();
                }

                throw new AggregateException(errors);
            }
        }

        protected static void ShowUsage()
        {
            var assembly = Assembly.GetEntryAssembly();
            // Falls back to the assembly name, then to an empty string, when the attribute or the
            // entry assembly is missing.
            string product = assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly?.GetName().Name ?? "";
            string company = assembly?.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";
            // Prefers the application domain's friendly name and uses the product name only when
            // that is empty.
            string executable = string.IsNullOrEmpty(AppDomain.CurrentDomain.FriendlyName) ? product : AppDomain.CurrentDomain.FriendlyName;

            Console.WriteLine($"{product} - {AppConstants.ProductVersion} - {company}");
            Console.WriteLine("Usage: " + executable + " [options]");
        }

        protected static void ShowHelp()
        {
            // Lists every registered set, active or not; the unnamed set's heading is just
            // "option(s):".
            foreach (var optionSet in allOptionSets)
            {
                Console.WriteLine($"{optionSet.Key}{(optionSet.Key == string.Empty ? string.Empty : " ")}option(s):");
                optionSet.Value.WriteOptionDescriptions(Console.Out);
            }
        }

        /// <summary>
        /// Tokens are comma-separated, trimmed and case-insensitive; unknown tokens are ignored,
        /// and PasswordHidden is always set. Example: " JSON, Debug" gives PasswordHidden | JSON |
        /// Debug.
        /// </summary>
        public static LogOutputFlags ConvertOutputFlags(string flags)
        {
            LogOutputFlags result = LogOutputFlags.PasswordHidden;

            if (string.IsNullOrEmpty(flags))
            {
                return result;
            }

            string[] parts = Array.ConvertAll(flags.ToLowerInvariant().Split(','), p => p.Trim());

            if (parts.Contains("json"))
            {
                result |= LogOutputFlags.JSON;
            }

            if (parts.Contains("thread"))
            {
                result |= LogOutputFlags.Thread;
            }

            if (parts.Contains("stack"))
            {
                result |= LogOutputFlags.Stack;
            }

            if (parts.Contains("class"))
            {
                result |= LogOutputFlags.Class;
            }

            if (parts.Contains("debug"))
            {
                result |= LogOutputFlags.Debug;
            }

            if (parts.Contains("minify"))
            {
                result |= LogOutputFlags.Minify;
            }

            return result;
        }

        public static string ReadLine()
        {
            lock (readLineLock)
            {
                // StdinTimeout is in seconds, and zero or less means wait without limit. A null
                // result at end of input becomes an empty string.
                if (AppConstants.StdinTimeout <= 0)
                {
                    return Console.ReadLine() ?? string.Empty;
                }

                if (stdinIsPoisoned)
                {
                    throw new TimeoutException("Console input previously timed out; stdin is no longer safe to read.");
                }

                // The read runs on a pool thread so the wait can give up. A read that times out
                // cannot be cancelled and keeps running.
                var readTask = Task.Run(() => Console.ReadLine());

                if (readTask.Wait(AppConstants.StdinTimeout * 1000))
                {
                    return readTask.Result ?? string.Empty;
                }

                // The flag is set before the lock is released; the timeout exception below is
                // thrown outside the lock.
                stdinIsPoisoned = true;
            }

            throw new TimeoutException("Console input timed out");
        }

        /// <summary>
        /// Fails when there is no current token. Otherwise it records the token's endpoint and
        /// installs a Lazy whose next evaluation asks for a replacement on standard input; nothing
        /// is read until AccessToken is next accessed. The nested AccessToken reads take the same
        /// lock again, which Monitor allows.
        /// </summary>
        public static void RefreshAccessToken()
        {
            lock (accessTokenLock)
            {
                if (AccessToken == null)
                {
                    throw new AuthenticationException("Missing access token");
                }

                PreviousAccessTokenEndpoint = AccessToken.Endpoint;
                accessTokenLazy = new Lazy<AxisAccessToken>(RefreshPopulateAccessToken, LazyThreadSafetyMode.PublicationOnly);
            }
        }

        /// <summary>
        /// Logs an Input message carrying the previous endpoint and reads one line through
        /// ReadLine, subject to its timeout. It then authenticates that line as the new token.
        /// </summary>
        private static AxisAccessToken RefreshPopulateAccessToken()
        {
            lock (accessTokenLock)
            {
                if (accessTokenLazy.IsValueCreated)
                {
                    return accessTokenLazy.Value;
                }

                Log.Report(LogMessageType.Input, "Waiting for new access token", new OrderedDictionary<string, object>
                {
                    { "endpoint", PreviousAccessTokenEndpoint }
                });

                var token = new AxisAccessToken(ReadLine().Trim());
                token.Authenticate();

                return token;
            }
        }

        /// <summary>
        /// Reads the token from the SNXD_ACCESS_TOKEN environment variable, or an empty string when
        /// it is unset, and authenticates it before returning.
        /// </summary>
        protected static AxisAccessToken DefaultPopulateAccessToken()
        {
            var token = new AxisAccessToken(GetEnvironmentVariable("SNXD_ACCESS_TOKEN", string.Empty));
            token.Authenticate();

            return token;
        }

        /// <summary>
        /// Runs the whole program and ends the process, so it never returns. The exit code is 1 for
        /// help, runFunc's result on success, and 2 when anything throws before runFunc returns,
        /// including creating the token on its first read in the authentication report. Every scope
        /// passed in must be granted by the token.
        /// </summary>
        protected static void Run(Action<IDictionary<string, object>> startFunc, Func<IDictionary<string, object>, int> runFunc, params string[] scopes)
        {
            DateTime startTime = DateTime.UtcNow;
            var startParams = new OrderedDictionary<string, object>();
            var stopParams = new OrderedDictionary<string, object>();
            var environmentParams = new OrderedDictionary<string, object>();
            int exitCode = 2;

            Log.SetGlobalProgress(Progress);

            try
            {
                // A failure to switch the console to UTF-8 is only logged.
                Console.OutputEncoding = Encoding.UTF8;
            }
            catch (Exception ex)
            {
                ((IProgress<LogMessage>)Progress).Report(ex, null);
            }

            try
            {
                startFunc(startParams);
                // Runs after startFunc, so option sets registered there are included in the check.
                VerifyArguments();

                if (Help)
                {
                    ShowUsage();
                    ShowHelp();
                    exitCode = 1;
                }
                else
                {
                    // Extra detail for exceptions and HTTP responses follows the debug log option.
                    ExceptionExtensions.Debug = ProgressOutputFlags.HasFlag(LogOutputFlags.Debug);
                    HttpResponseMessageExtensions.Debug = ProgressOutputFlags.HasFlag(LogOutputFlags.Debug);

                    ApplicationParams = new OrderedDictionary<string, object>
                    {
                        { "Bitness", Environment.Is64BitProcess ? 64 : 32 },
                        { "ConcurrentRequests", AppConstants.ConcurrentRequests },
                        { "Name", Assembly.GetEntryAssembly().GetName().Name },
                        { "Session", AppConstants.Session },
                        { "Version", AppConstants.ProductVersion }
                    };

                    environmentParams.Add("Application", ApplicationParams);

                    SystemParams = new OrderedDictionary<string, object>
                    {
                        { "Bitness", Environment.Is64BitOperatingSystem ? 64 : 32 },
                        { "ClrVersion", Environment.Version },
                        { "Description", AppConstants.OSDescription },
                        { "Platform", AppConstants.Platform.ToString() },
                        { "Processors", Environment.ProcessorCount },
                        { "TargetFramework", Assembly.GetEntryAssembly()?.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName }
                    };

                    environmentParams.Add("System", SystemParams);

                    ((IProgress<LogMessage>)Progress).Report(LogMessageType.Environment, environmentParams);

                    // Relative --config paths are resolved against the working directory.
                    var currentDirectory = new Uri(Directory.GetCurrentDirectory()).FixSlash(true);

                    foreach (string extension in configExtensions)
                    {
                        AppConfig.Add(currentDirectory.Resolve(extension));
                    }

                    AppConfig.Load(AppConfigError);

                    ((IProgress<LogMessage>)Progress).Report(LogMessageType.Authentication, new Dictionary<string, object>
                    {
                        { "iat", AccessToken.Payload["iat"].ToString() },
                        { "iss", AccessToken.Payload["iss"].ToString() },
                        { "endpoint", AccessToken.Endpoint },
                        { "exp", AccessToken.Payload["exp"].ToString() },
                        { "org", AccessToken.Org },
                        { "sub", AccessToken.Payload["sub"].ToString() }
                    });

                    // The scope claim is space-separated. A missing claim counts as none granted,
                    // so any required scope then fails.
                    var grantedScopes = (AccessToken.Payload["scope"]?.ToString() ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The first missing scope stops the run before the Start report and before
                    // runFunc.
                    foreach (string scope in scopes.Where(s => !grantedScopes.Contains(s)))
                    {
                        throw new AuthenticationException($"Missing scope ({scope})");
                    }

                    ((IProgress<LogMessage>)Progress).Report(LogMessageType.Start, startParams);

                    // runFunc may fill stopParams with its own entries before ElapsedTime and
                    // ExitCode are added.
                    exitCode = runFunc(stopParams);
                }

                stopParams.Add("ElapsedTime", (DateTime.UtcNow - startTime).TotalSeconds);
                stopParams.Add("ExitCode", exitCode);
            }
            catch (Exception ex)
            {
                // An aggregate is flattened and each inner error is logged as a warning; the first
                // one then becomes the reported error.
                if (ex is AggregateException aggregate)
                {
                    aggregate = aggregate.Flatten();

                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        ((IProgress<LogMessage>)Progress).Report(LogMessageType.Warning, inner, null);
                    }

                    ex = aggregate.InnerExceptions[0];
                }

                ((IProgress<LogMessage>)Progress).Report(ex, null);

                stopParams.Add("ElapsedTime", (DateTime.UtcNow - startTime).TotalSeconds);
                stopParams.Add("ExitCode", exitCode);
                // The error is filtered with the current output flags before it goes into the stop
                // report.
                stopParams.Add("Error", LogMessage.FilterDictionary(ex.ToDictionary(), ProgressOutputFlags, true, false));
            }

            ((IProgress<LogMessage>)Progress).Report(LogMessageType.Stop, stopParams);

            // Environment.Exit ends the process even if foreground threads are still running.
            Environment.Exit(exitCode);
        }
    }
}
