/*
 * Presents a release as one readable stream whose Length is the sum of its file lengths, giving
 * IndexedStream a stream per index through OnStreamByIndex. In Location mode an index is a file,
 * fetched from Source plus the file name or from the file's own Location. Otherwise an index is a
 * piece, fetched as a .solidpiece file named by the hex info hash and piece digest and read fully
 * into memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.Common
{
	public class ReleaseStream : IndexedStream
	{
		public MetaFile Meta
		{
			get; private set;
		}

		private long TotalLength = 0;

		public ReleaseStream(MetaFile Meta, Uri Source, ReleaseType SourceType)
			: base()
		{
			this.Meta = Meta;
			foreach (MetaFile.FileContainer File in Meta.Files)
			{
				TotalLength += File.Length;
			}

			if (SourceType == ReleaseType.Location)
			{
				OnStreamByIndex = (Index) =>
				{
					// Indexes outside the file list yield null rather than throwing.
					if ((Index < 0) || (Index >= this.Meta.Files.Count))
						return null;

					var File = this.Meta.Files[Index];
					Stream Result = null;

					if (File.Length == 0)
					{
						// Empty files get an empty stream and need no location.
						Result = new ZeroStream(0);
					}
					else if ((Source != null) && (!string.IsNullOrEmpty(Source.AbsoluteUri)))
					{
						// Source is available. Use simple location
						Result = new Uri(string.Format("{0}{1}",
								Source.AbsoluteUri.FixUrlSlash(true),
								File.Name.FixUrlSlash(false)))
							.ToReadableStream();
					}
					else if (File.Location != null)
					{
						Result = File.Location.ToReadableStream();
					}
					else
					{
						throw new KeyNotFoundException(string.Format("Location not found for {0}", File.Name));
					}

					return Result;
				};
			}
			else
			{
				OnStreamByIndex = (Index) =>
				{
					if ((Index < 0) || (Index >= this.Meta.Pieces.Digests.Count))
						return null;

					int intLength = 0;
					byte[] bytBuffer = new byte[Meta.PieceLength];

					//Source must be set
					Uri Location = new Uri(string.Format("{0}{1}/{2}.solidpiece",
						Source.AbsoluteUri.FixUrlSlash(true),
						this.Meta.InfoHash.ToHexString(),
						this.Meta.Pieces.Digests[Index].ToHexString()));
					using (Stream Reader = Location.ToReadableStream())
					{
						intLength = Convert.ToInt32(Reader.Length);
						// A piece file larger than PieceLength is rejected before any read into
						// the fixed buffer.
						if (intLength > Meta.PieceLength)
							throw new OverflowException(string.Format("File exceeds piece length {0}", Location.OriginalString));
						if (intLength > 0)
						{
							int intOffset = 0;
							do
							{
								{
									// Read may return fewer bytes than asked, so the loop
									// continues until intLength bytes arrive; a zero return before
									// that means the input was truncated.
									int intBytesReaded = Reader.Read(bytBuffer, intOffset, intLength - intOffset);
									if (intBytesReaded == 0)
										throw new EndOfStreamException(string.Format("Unexpected end of stream {0}", Location.OriginalString));
									intOffset += intBytesReaded;
								}
							} while (intOffset < intLength);
						}
						Reader.Close();
					}

					return new MemoryStream(bytBuffer, 0, intLength);
				};
			}
		}

		public override long Length
		{
			get
			{
				return TotalLength;
			}
		}

	}
}
