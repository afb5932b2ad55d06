using System;
using System.Collections.Generic;

namespace Solid.Common.Logging
{
    /// <summary>
    /// Static front end that forwards every report to one shared IProgress&lt;LogMessage&gt;. The
    /// percent overloads divide by 100f, so 50 becomes 0.5. The current/total overloads divide as
    /// doubles, so 256 of 1024 gives 0.25. A total of zero or less reports 1 rather than dividing
    /// by zero.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Stays null until SetGlobalProgress is called. Every Report overload dereferences it
        /// without a check, so it must be set before the first report from any thread.
        /// </summary>
        private static IProgress<LogMessage> globalProgress = null;

        public static void SetGlobalProgress(IProgress<LogMessage> progress)
        {
            // Replaces any earlier target outright. Passing null puts the class back in its unset
            // state, so later reports fail until another progress is set.
            globalProgress = progress;
        }

        /// <summary>
        /// Add new step to the reporting progress utility that Log messages function through.
        /// </summary>
        /// <param name="name">Step name</param>
        /// <param name="weight">Weight of step relative to other steps</param>
        /// <exception cref="InvalidOperationException"></exception>
        public static void AddStep(string name, double weight)
        {
            // Steps exist only on UnifiedProgress. Any other IProgress, or no progress set at all,
            // falls through to the exception below.
            if (globalProgress is UnifiedProgress unified)
            {
                unified.AddStep(name, weight);
                return;
            }

            throw new InvalidOperationException("AddStep not supported");
        }

        /// <summary>
        /// Set the current step of the reporting progress utility that Log messages function through.
        /// </summary>
        /// <param name="name">Step name</param>
        /// <exception cref="InvalidOperationException"></exception>
        public static void SetStep(string name)
        {
            // Same rule as AddStep. Without a UnifiedProgress as the global target, this throws
            // rather than ignoring the step change.
            if (globalProgress is UnifiedProgress unified)
            {
                unified.SetStep(name);
                return;
            }

            throw new InvalidOperationException("SetStep not supported");
        }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="message">Main log message</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(string message, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(message, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="percent">Progress percent</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(int percent, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(percent / 100f, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="progress">Progress value</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(double progress, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(progress, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="percent">Progress percent</param>
        /// <param name="message">Main log message</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(int percent, string message, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(percent / 100f, message, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="progress">Progress value</param>
        /// <param name="message">Main log message</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(double progress, string message, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(progress, message, info)); }

        /// <summary>
        /// Report a progress with respect to the 'current' and 'total' values as a status to the global IProgress.
        /// </summary>
        /// <param name="current">Current byte progress</param>
        /// <param name="total">Total byte size</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(long current, long total, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(total > 0 ? (double)current / total : 1d, info)); }

        /// <summary>
        /// Report a progress with respect to the 'current' and 'total' values as a status to the global IProgress.
        /// </summary>
        /// <param name="current">Current byte progress</param>
        /// <param name="total">Total byte size</param>
        /// <param name="message">Main log message</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(long current, long total, string message, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(total > 0 ? (double)current / total : 1d, message, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="type">Log message type</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(LogMessageType type, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(type, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="type">Log message type</param>
        /// <param name="message">Main log message</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(LogMessageType type, string message, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(type, message, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="type">Log message type</param>
        /// <param name="ex">Error exception parameter</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(LogMessageType type, Exception ex, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(type, ex, info)); }

        /// <summary>
        /// Utility function to spit out an exception message to the global IProgress as an Error type.
        /// </summary>
        /// <param name="ex">Error exception parameter</param>
        /// <param name="info">Optional extra info</param>
        public static void Report(Exception ex, IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(ex, info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="info">Optional extra info</param>
        public static void Report(IDictionary<string, object> info = null) { globalProgress.Report(new LogMessage(info)); }

        /// <summary>
        /// Report a status to the global IProgress.
        /// </summary>
        /// <param name="status">Log message</param>
        public static void Report(LogMessage status) { globalProgress.Report(status); }
    }
}
