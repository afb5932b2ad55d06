using System;
using System.Collections.Generic;

namespace Solid.Common.Logging
{
    /// <summary>
    /// A console progress that drops a message equal to the one reported just before it.
    /// </summary>
    public class UniqueConsoleProgress<T> : ConsoleProgress<T>
    {
        private readonly object lastLock = new object();
        private T last;
        private bool hasLast;

        public UniqueConsoleProgress(Action<object, T> handler) : base(handler)
        {
        }

        /// <summary>
        /// Compare, store and forward share one lock, so two equal racing reports cannot both pass,
        /// and handlers run one at a time.
        /// </summary>
        protected override void OnInvokeHandler(object sender, T status)
        {
            lock (lastLock)
            {
                // With no Equals override, only the same instance counts as a repeat.
                if (hasLast && EqualityComparer<T>.Default.Equals(last, status))
                    return;

                last = status;
                hasLast = true;
                base.OnInvokeHandler(sender, status);
            }
        }
    }
}
