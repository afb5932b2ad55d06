/*
 * Runs an action up to retryInterval.Length + 1 times, waiting retryInterval[i] seconds before
 * attempt i + 1 and collecting each failure. With [1, 5] it tries, waits 1 s, tries, waits 5 s,
 * tries, then throws an AggregateException of the three exceptions. Retry.None gives one attempt.
 * All overloads funnel into DoAsync<T>, and the synchronous ones block on its result, so they also
 * throw the AggregateException.
 */
using Solid.Common.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Solid.Common
{
    public static class Retry
    {
        /// <summary>
        /// Default retry interval (no retries)
        /// </summary>
        public static readonly int[] None = Array.Empty<int>();

        public static T Do<T>(Func<T> action, int[] retryInterval)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            return DoAsync(() => Task.FromResult(action()), retryInterval).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static void Do(Action action, int[] retryInterval)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            DoAsync(() => { action(); return Task.CompletedTask; }, retryInterval).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static async Task<T> DoAsync<T>(Func<Task<T>> action, int[] retryInterval, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));
            ArgumentNullException.ThrowIfNull(retryInterval, nameof(retryInterval));

            var exceptions = new List<Exception>();
            int maxAttempts = retryInterval.Length + 1;
            var attempt = 0;

            while (attempt < maxAttempts)
            {
                try
                {
                    if (attempt > 0)
                    {
                        // If the token is cancelled the delay throws, and the general catch
                        // records it, so cancellation ends in the AggregateException rather than
                        // an OperationCanceledException.
                        await Task.Delay(TimeSpan.FromSeconds(retryInterval[attempt - 1]), cancellationToken).ConfigureAwait(false);
                    }

                    return await action().ConfigureAwait(false);
                }
                catch (NotSupportedException ex)
                {
                    // A NotSupportedException ends the loop at once, so no further attempts are
                    // made after it.
                    Log.Report(LogMessageType.Warning, ex);
                    exceptions.Add(ex);
                    break;
                }
                catch (Exception ex)
                {
                    // maxRetries logs the total attempt count, which is one more than the number
                    // of retries.
                    Log.Report(LogMessageType.Warning, ex, new OrderedDictionary<string, object>()
                    {
                        ["attempt"] = attempt,
                        ["maxRetries"] = maxAttempts,
                    });

                    exceptions.Add(ex);
                }

                attempt++;
            }

            throw new AggregateException(exceptions);
        }

        public static Task DoAsync(Func<Task> action, int[] retryInterval, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            // The untyped overload wraps the action to return true so it can reuse the typed loop.
            return DoAsync(async () =>
            {
                await action().ConfigureAwait(false); return true;
            },
                retryInterval,
                cancellationToken);
        }
    }
}
