/*
 * Cuts a stream of arbitrary-sized buffers into pieces and hands each finished piece to OnPiece
 * with its index and filled length. A piece holds Meta.PieceLength bytes minus the pad bytes Meta
 * reports for that index. Final must be called after the last Process to emit a trailing partial
 * piece.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Solid.Common
{
	public abstract class PieceScanBase
	{
		public delegate void PieceDelegate(int Index, byte[] Buffer, int BufferUsed);

		public PieceDelegate OnPiece = null;

		public abstract void Process(byte[] Buffer, int BufferUsed);
		public abstract void Final();
	}

	public class PieceScan : PieceScanBase
	{
		private MetaFile Meta;
		/// <summary>
		/// Reused for every piece, so OnPiece handlers that keep the data must copy it.
		/// </summary>
		private byte[] PieceBuffer;
		private int CurrentPieceOffset;
		private int CurrentPieceSize;

		private int PieceIndex = 0;

		public PieceScan(MetaFile Meta)
		{
			this.Meta = Meta;
			PieceBuffer = new byte[Meta.PieceLength];
			CurrentPieceSize = Meta.PieceLength - PadLength(PieceIndex);
		}

		private int PadLength(int Index)
		{
			int intPadLength = 0;
			foreach (Tuple<long, int> Range in Meta.IndexPadRanges(PieceIndex))
			{
				intPadLength += Range.Item2;
			}
			return intPadLength;
		}

		private void ProcessPiece()
		{
			if (OnPiece != null)
				OnPiece(PieceIndex, PieceBuffer, CurrentPieceOffset);

			CurrentPieceOffset = 0;
			PieceIndex++;
			CurrentPieceSize = Meta.PieceLength - PadLength(PieceIndex);
		}

		public override void Process(byte[] Buffer, int BufferUsed)
		{
			int intBytesRemain = BufferUsed;
			while (intBytesRemain > 0)
			{
				// Example: with piece size 16, offset 10 and 20 bytes in, 6 bytes complete the
				// piece and the remaining 14 start the next one.
				int intPieceFill = Math.Min(intBytesRemain, CurrentPieceSize - CurrentPieceOffset);
				Array.Copy(Buffer, BufferUsed - intBytesRemain, PieceBuffer, CurrentPieceOffset, intPieceFill);
				CurrentPieceOffset += intPieceFill;
				intBytesRemain -= intPieceFill;

				if (CurrentPieceOffset >= CurrentPieceSize)
				{
					ProcessPiece();
				}
			}
		}

		public override void Final()
		{
			if (CurrentPieceOffset > 0)
			{
				ProcessPiece();
			}
		}
	}
}
