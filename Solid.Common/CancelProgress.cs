using System;
using System.Threading;
using Solid.Common.Logging;

namespace Solid.Common
{
    /// <summary>
    /// A console progress that also carries a cancellation request.
    /// </summary>
    public class CancelProgress<T> : ConsoleProgress<T>
    {
        /// <summary>
        /// Cancel only flags this token; the work has to check it.
        /// </summary>
        public CancellationTokenSource Token { get; } = new CancellationTokenSource();

        public bool IsCancellationRequested => Token.IsCancellationRequested;

        public CancelProgress(Action<object, T> handler) : base(handler)
        {
        }

        public void Cancel()
        {
            Token.Cancel();
        }
    }
}
