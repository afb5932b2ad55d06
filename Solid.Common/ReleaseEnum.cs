/*
 * Reads a ReleaseStream from start to end and dispatches the data in one of three ways: raw chunks
 * to OnProcess, whole pieces to OnPiece through a PieceScanBase, or copied pieces onto a bounded
 * queue for parallel OnPieceThread consumers. Each higher mode builds a fresh ReleaseEnum for the
 * mode below and passes its own callbacks down, so PieceParallel runs PieceLinear, which runs
 * Linear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Solid.Common.Extensions;

namespace Solid.Common
{
	public class ReleaseEnum
	{
		public delegate void ProcessDelegate(long Offset, byte[] Buffer, int BufferUsed);
		public delegate void ProgressDelegate(double Progress);

		public static int RetryDelay = 30;
		public static int RetryCount = 5;

		public ProcessDelegate OnProcess = null;
		public ProgressDelegate OnProgress = null;
		public PieceScanBase.PieceDelegate OnPiece = null;
		public PieceScanBase.PieceDelegate OnPieceThread = null;

		private class PieceTask
		{
			public int TaskBufferUsed { get; private set; }
			public int TaskPieceIndex { get; private set; }
			public byte[] TaskBuffer { get; private set; }

			/// <summary>
			/// Copies the piece because the scanner reuses its buffer for the next piece; bytes
			/// past BufferUsed stay zero.
			/// </summary>
			public PieceTask(int PieceIndex, byte[] Buffer, int BufferUsed, int PieceLength)
			{
				TaskPieceIndex = PieceIndex;
				TaskBuffer = new byte[PieceLength];
				TaskBufferUsed = BufferUsed;
				Array.Copy(Buffer, TaskBuffer, BufferUsed);
				int intCleanLength = PieceLength - BufferUsed;
				if (intCleanLength > 0)
					Array.Clear(TaskBuffer, BufferUsed, intCleanLength);
			}
		}

		public void Linear(AsyncWorker Worker, ReleaseStream Release)
		{
			DateTime tmLast = DateTime.MinValue;
			long lLastPos = 0;
			// Reads up to two piece lengths per call; OnProcess is invoked without a null check,
			// so it must be set.
			byte[] FileBuffer = new byte[Release.Meta.PieceLength * 2];

			try
			{
				double dbLastProgress = -1;
				while (!AsyncWorker.IsCancellationPending(Worker))
				{
					int intBytesRead = 0;
					Retry.Do(() => { intBytesRead = Release.Read(FileBuffer, 0, FileBuffer.Length); }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
					if (intBytesRead <= 0)
						break;

					OnProcess(lLastPos, FileBuffer, intBytesRead);
					lLastPos += intBytesRead;

					// OnProgress is called every 30s
					DateTime tmNow = DateTime.UtcNow;
					// Because tmLast starts at MinValue, the first chunk can report at once; later
					// reports need 30 seconds elapsed and a higher fraction than the last one
					// sent.
					if ((tmNow - tmLast).TotalSeconds >= 30)
					{
						double dbProgress = ((double)lLastPos) / ((double)Release.Length);
						if (dbLastProgress < dbProgress)
						{
							tmLast = tmNow;
							dbLastProgress = dbProgress;
							OnProgress?.Invoke(dbProgress);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				Worker.Cancel();
			}
		}

		public void PieceLinear(AsyncWorker Worker, ReleaseStream Release, PieceScanBase Scan)
		{
			// Replaces any OnPiece already on Scan, routing finished pieces to this instance's
			// OnPiece.
			Scan.OnPiece = (Index, Buffer, BufferUsed) =>
			{
				if (OnPiece != null)
					OnPiece(Index, Buffer, BufferUsed);
			};

			new ReleaseEnum()
			{
				OnProgress = OnProgress,
				OnProcess = (Offset, Buffer, BufferUsed) =>
				{
					Scan.Process(Buffer, BufferUsed);
				}
			}.Linear(Worker, Release);

			// Flushes the last partial piece, including after a cancelled read.
			Scan.Final();
		}

		[SuppressMessage("ReSharper", "AccessToDisposedClosure")]
		public void PieceParallel(AsyncWorker Worker, ReleaseStream Release, PieceScanBase Scan, int ConcurrentPieces)
		{
			// A capacity of ConcurrentPieces makes Add block when consumers fall behind; a value
			// below 1 makes this constructor throw.
			BlockingCollection<PieceTask> ConcurrentJobs = new BlockingCollection<PieceTask>(ConcurrentPieces);
			CancellationTokenSource CancelTokenSource = new CancellationTokenSource();
			List<Task> lstTask = new List<Task>();

			// Create consumer threads
			for (int intThread = 0; intThread < ConcurrentPieces; intThread++)
			{
				lstTask.Add(Task.Factory.StartNew(() =>
				{
					foreach (var Job in ConcurrentJobs.GetConsumingEnumerable())
					{
						try
						{
							if (OnPieceThread != null)
								OnPieceThread(Job.TaskPieceIndex, Job.TaskBuffer, Job.TaskBufferUsed);
						}
						catch (Exception)
						{
							// A failing consumer cancels the token, so a producer blocked in Add
							// gets OperationCanceledException, which Linear catches to stop
							// reading.
							Worker.Cancel();
							CancelTokenSource.Cancel();
							throw;
						}
					}
				}));
			}

			// Produce jobs
			try
			{
				new ReleaseEnum()
				{
					OnProgress = OnProgress,
					OnPiece = (Index, Buffer, BufferUsed) =>
					{
						if (OnPiece != null)
							OnPiece(Index, Buffer, BufferUsed);
						ConcurrentJobs.Add(new PieceTask(Index, Buffer, BufferUsed, Release.Meta.PieceLength), CancelTokenSource.Token);
					}
				}.PieceLinear(Worker, Release, Scan);
			}
			finally
			{
				// Ends each consumer's enumeration once the queue drains; without it WaitAll would
				// never return. WaitAll rethrows consumer failures as an AggregateException.
				ConcurrentJobs.CompleteAdding();
			}
			Task.WaitAll(lstTask.ToArray());
		}
	}
}
