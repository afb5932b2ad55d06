/*
 * Adds Report overloads to IProgress<AsyncStatus> that build an AsyncStatus from a message, a
 * percentage, a fraction, a count pair, a type or an exception, and pass it to the target. Every
 * overload does nothing when the target is null. The cancellation helpers act only when the target
 * is a CancelProgress<AsyncStatus>. For any other target, or null, they do nothing, return false
 * or return null.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Solid.Common
{
	public static class AsyncStatusExtensions
	{
		public static void Report(this IProgress<AsyncStatus> This, string Message,
			IDictionary<string, object> Info = null)
		{
			// The AsyncStatus is built only when there is a target, so callers without one can
			// call Report freely.
			if (This != null) This.Report(new AsyncStatus(Message, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, int Percent, IDictionary<string, object> Info = null)
		{
			// Whole percentages become fractions, so 50 gives 0.5, the 0 to 1 scale that
			// AsyncStatus prints as a percentage.
			double Progress = Percent / 100f;
			if (This != null) This.Report(new AsyncStatus(Progress, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, double Progress,
			IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Progress, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, int Percent, string Message,
			IDictionary<string, object> Info = null)
		{
			double Progress = Percent / 100f;
			if (This != null) This.Report(new AsyncStatus(Progress, Message, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, double Progress, string Message,
			IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Progress, Message, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, long Current, long Total,
			IDictionary<string, object> Info = null)
		{
			// Current over Total, so 3 of 4 gives 0.75; a Total of zero or less reports 1.0
			// instead of dividing.
			double Progress = Total > 0 ? ((double) Current / (double) Total) : 1.0;
			if (This != null) This.Report(new AsyncStatus(Progress, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, long Current, long Total, string Message,
			IDictionary<string, object> Info = null)
		{
			double Progress = Total > 0 ? ((double) Current / (double) Total) : 1.0;
			if (This != null) This.Report(new AsyncStatus(Progress, Message, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, AsyncStatusType Type, IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Type, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, AsyncStatusType Type, string Message,
			IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Type, Message, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, AsyncStatusType Type, Exception Ex,
			IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Type, Ex, Info));
		}

		public static void Report(this IProgress<AsyncStatus> This, Exception Ex, IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Ex, Info));
		}

		/// <summary>
		/// Reports an Info-type status that carries only the given entries plus the thread and
		/// class.
		/// </summary>
		public static void Report(this IProgress<AsyncStatus> This, IDictionary<string, object> Info = null)
		{
			if (This != null) This.Report(new AsyncStatus(Info));
		}

		public static void Cancel(this IProgress<AsyncStatus> This)
		{
			// Any other IProgress implementation ignores the request.
			if (This != null && This is CancelProgress<AsyncStatus>) (This as CancelProgress<AsyncStatus>).Cancel();
		}

		public static bool IsCancellationRequested(this IProgress<AsyncStatus> This)
		{
			// A target that is not a CancelProgress never reports cancellation.
			return This != null && This is CancelProgress<AsyncStatus> ? (This as CancelProgress<AsyncStatus>).IsCancellationRequested : false;
		}

		public static CancellationTokenSource GetCancellationTokenSource(this IProgress<AsyncStatus> This)
		{
			// Returns the CancelProgress Token property, which is typed as a
			// CancellationTokenSource.
			if (This != null && This is CancelProgress<AsyncStatus>) return (This as CancelProgress<AsyncStatus>).Token;
			return null;
		}
	}
}
