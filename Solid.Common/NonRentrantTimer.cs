/*
 * Wraps a System.Threading.Timer so its callback never runs concurrently with itself: every tick
 * goes through NonRentrantTimerCallback, which skips the tick if the previous one still holds the
 * lock. The constructors mirror the Timer overloads and differ only in how due time and period are
 * given. Exceptions from the callback are logged as warnings and not rethrown, so a failure does
 * not reach the timer thread.
 */
using Solid.Common.Logging;
using System;
using System.Threading;

namespace Solid.Common
{
    public class NonRentrantTimer : MarshalByRefObject, IDisposable
    {
        private readonly object timerLock = new object();
        private readonly TimerCallback callback;
        private readonly Timer timer;

        public NonRentrantTimer(TimerCallback callback)
        {
            this.callback = callback;
            this.timer = new Timer(NonRentrantTimerCallback);
        }

        public NonRentrantTimer(TimerCallback callback, object state, int dueTime, int period)
        {
            this.callback = callback;
            this.timer = new Timer(NonRentrantTimerCallback, state, dueTime, period);
        }

        public NonRentrantTimer(TimerCallback callback, object state, long dueTime, long period)
        {
            this.callback = callback;
            this.timer = new Timer(NonRentrantTimerCallback, state, dueTime, period);
        }

        public NonRentrantTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
        {
            this.callback = callback;
            this.timer = new Timer(NonRentrantTimerCallback, state, dueTime, period);
        }

        public NonRentrantTimer(TimerCallback callback, object state, uint dueTime, uint period)
        {
            this.callback = callback;
            this.timer = new Timer(NonRentrantTimerCallback, state, dueTime, period);
        }

        public void NonRentrantTimerCallback(object state)
        {
            bool lockTaken = false;
            try
            {
                // TryEnter with no timeout returns at once, so an overlapping tick is dropped, not
                // queued; a callback slower than the period runs one at a time and misses ticks.
                Monitor.TryEnter(timerLock, ref lockTaken);
                if (lockTaken)
                {
                    callback(state);
                }
            }
            catch (Exception ex)
            {
                Log.Report(LogMessageType.Warning, ex);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(timerLock);
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
