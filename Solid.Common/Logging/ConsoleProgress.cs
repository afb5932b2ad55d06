/*
 * Delivers each reported value to the supplied handler synchronously on the reporting thread, with
 * this progress object as sender; subclasses can override OnInvokeHandler to change how a value is
 * handled.
 */
using System;
using System.Threading;

namespace Solid.Common.Logging
{
    public class ConsoleProgress<T> : Progress<T>
    {
        protected static readonly SynchronizationContext defaultContext = new SynchronizationContext();

        protected readonly Action<object, T> handler;

        public ConsoleProgress(Action<object, T> handler)
        {
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        protected override void OnReport(T value)
        {
            // A plain SynchronizationContext runs Send inline, so Report returns only after the
            // handler has finished.
            defaultContext.Send(InvokeHandler, value);
        }

        private void InvokeHandler(object state)
        {
            OnInvokeHandler(this, (T)state);
        }

        protected virtual void OnInvokeHandler(object sender, T status)
        {
            handler?.Invoke(sender, status);
        }
    }
}
