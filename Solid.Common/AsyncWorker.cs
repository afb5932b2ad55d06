/*
 * Wraps BackgroundWorker with cancellation and progress reporting switched on. It adds progress
 * overloads that prefix each message with the calling thread's managed id and "> ", plus static
 * helpers that do nothing when the worker is null.
 */
using System.ComponentModel;
using System.Threading;

namespace Solid.Common
{
	public class AsyncWorker : BackgroundWorker
	{
		public AsyncWorker()
			: base()
		{
			this.WorkerSupportsCancellation = true;
			this.WorkerReportsProgress = true;
		}

		public void Run()
		{
			RunWorkerAsync();
		}

		public void Run(object Argument)
		{
			RunWorkerAsync(Argument);
		}

		/// <summary>
		/// Only sets CancellationPending; the work method must poll it to stop.
		/// </summary>
		public void Cancel()
		{
			this.CancelAsync();
		}

		private int CalculateProgress(long Value, long Max)
		{
			// Whole percent from a count: 3 of 4 gives 75, and a Max of zero gives 0 instead of
			// dividing by zero.
			int intPercentComplete = Max == 0 ? 0 : (int)((float)Value / (float)Max * 100);
			return intPercentComplete;
		}

		public void ReportProgress(double PercentProgress, string Message)
		{
			// Takes a fraction, not a percent: 0.42 becomes 42.
			base.ReportProgress((int)(PercentProgress * 100), "" + System.Threading.Thread.CurrentThread.ManagedThreadId + "> " + (Message ?? ""));
		}

		public void ReportProgress(int PercentProgress, string Message)
		{
			base.ReportProgress(PercentProgress, "" + System.Threading.Thread.CurrentThread.ManagedThreadId + "> " + (Message ?? ""));
		}

		public void ReportProgress(long Current, long Total, string Message)
		{
			ReportProgress(CalculateProgress(Current, Total), Message);
		}

		public static void ReportProgress(AsyncWorker Worker, int Percentage, string Message)
		{
			if (Worker != null)
				Worker.ReportProgress(Percentage, Message);
		}

		public static void ReportProgress(AsyncWorker Worker, long Value, long Max, string Message)
		{
			if (Worker != null)
				Worker.ReportProgress(Value, Max, Message);
		}

		public static bool IsCancellationPending(AsyncWorker Worker)
		{
			return (Worker != null) && (Worker.CancellationPending);
		}

	}
}
