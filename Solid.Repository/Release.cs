/*
 * Works on a release described by a MetaFile. Scan hashes the source into the piece digest list.
 * Exists and Check report missing or corrupt data as lists of exceptions. Create writes the
 * release to a target, either as reassembled files or as separate piece objects. Exists in piece
 * mode, Check and Create all reject a MetaFile without digests. Check and Create split piece
 * indices into inclusive ranges through Piece.RangeForEach, each range opening its own Piece and
 * ReleaseStream, while a timer reports progress from an interlocked counter.
 */
using Solid.Common;
using Solid.Common.IO;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.Uris;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using StringExtensions = Solid.Common.Extensions.StringExtensions;

namespace Solid.Repository {
    public class Release
    {
        /// <summary>
        /// Location templates for Piece.GetLocation. PieceFormat and DeltaFormat come from the
        /// release.pieceFormat and release.deltaFormat settings, fall back to these defaults, and
        /// are read once when the type initializes.
        /// </summary>
        public static readonly string DefaultPieceFormat = "pieces/${{left(target.digest, 2)}}/${{target.digest}}.solidpiece";
        public static readonly string DefaultDeltaFormat = "delta/${{target.id}}/${{source.id}}/${{target.digest}}.soliddelta";
        public static readonly string PieceFormat = AppConfig.GetString("release.pieceFormat", DefaultPieceFormat);
        public static readonly string DeltaFormat = AppConfig.GetString("release.deltaFormat", DefaultDeltaFormat);

            private static bool IsInsideLocation(Uri baseUri, Uri uri)
            {
                string baseString = baseUri.GetLeftPart(UriPartial.Path);
                if (!baseString.EndsWith("/", StringComparison.Ordinal))
                {
                    baseString += "/";
                }
                Uri baseDir = new Uri(baseString);
                if (!baseDir.IsBaseOf(uri))
                {
                    return false;
                }
                if (uri.IsFile)
                {
                    string basePath = Path.GetFullPath(baseDir.LocalPath);
                    string fullPath = Path.GetFullPath(uri.LocalPath);
                    return fullPath.StartsWith(basePath,
                        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                }
                return true;
            }

            /// <summary>
            /// Result of Create: bytes this run wrote, against the release's total size.
            /// </summary>
            public class CreateResponse
            {
                public CreateResponse(long copied, long size)
                {
                    Copied = copied;
                    Size = size;
                }

                public long Copied { get; private set; }
                public long Size { get; private set; }
            }

        /// <summary>
        /// Any string starting with "piece" in any case, such as "Pieces", selects Piece storage.
        /// Everything else, including an empty string, selects File.
        /// </summary>
        public static StorageType StorageFromString(string str) {
            return str.StartsWith("piece", StringComparison.OrdinalIgnoreCase) ? StorageType.Piece : StorageType.File;
        }

        /// <summary>
        /// Inverse of StorageFromString; every value other than Piece maps to "file".
        /// </summary>
        public static string StringFromStorage(StorageType sType)
        {
            string retVal;

            switch (sType)
            {
                case StorageType.Piece:
                    retVal = "piece";
                    break;
                default:
                    retVal = "file";
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Fills meta with scan time, piece length and digests. The scanner is reset and then
        /// prepared before Run.
        /// </summary>
        public static void Scan(MetaFile meta, StorageSettings source, ReleaseScanType scanType) {
            if (meta.Files.Count == 0) {
                throw new NotSupportedException("No files found");
            }
            // Counts leading empty files and stops at the first non-empty one, so the count equals
            // Files.Count only when every file is empty.
            int zeroLengthFiles = 0;
            foreach (MetaFile.FileContainer file in meta.Files) {
                if (file.Length > 0) {
                    break;
                }
                zeroLengthFiles++;
            }
            if (zeroLengthFiles == meta.Files.Count)
            {
                throw new NotSupportedException("No bytes found");
            }

            meta.ScanTime = Convert.ToInt64(DateTime.UtcNow.ToUnixTime());
            meta.PieceLength = MetaFile.Config.PieceLength;

            ReleaseScan scanner = ReleaseScan.CreateScanner(meta, scanType);
            scanner.Reset();
            scanner.Prepare();
            var updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            // Progress covers data plus overlap bytes and is capped at 0.99, so the timer never
            // reports completion.
            using (new NonRentrantTimer(_ => {
                Log.Report(Math.Min((double)scanner.Processed /
                    (scanner.TotalLength + scanner.OverlapTotalLength), 0.99), "Scanning");
            }, null, updateInterval, updateInterval))
            {
                foreach (ReleaseScan.WorkerResult result in scanner.Run(source, AppConstants.ConcurrentRequests))
                {
                    // Digests are appended in the order Run yields results; Digests[i] is what
                    // Check and Create compare piece i against.
                    meta.Pieces.Digests.Add(result.Digest);

                    if (meta.HasPadding)
                    {
                        meta.AddPaddingRange(result.Padding);
                    }
                }
            }
        }

        /// <summary>
        /// Collects one failure per missing or wrong item instead of stopping at the first. File
        /// storage compares each file's reported length with the metadata, and piece storage checks
        /// that each piece location exists.
        /// </summary>
        public static List<Exception> Exists(MetaFile meta, StorageSettings source) {
            List<Exception> retVal = new List<Exception>();
            object locker = new object();

            if (meta.Files.Count == 0) {
                throw new InvalidDataException("No files found");
            }

            if (meta.Pieces.Digests.Count == 0 && source.Storage != StorageType.File) {
                throw new InvalidDataException("No pieces found");
            }

            int total = 0;
            int current = 0;
            var updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            using (new NonRentrantTimer(_ => {
                // total is set only after the timer starts, so an early tick skips the division by
                // zero.
                if (total == 0) {
                    return;
                }
                // Adding zero is an atomic read of the counter that the worker threads increment.
                int processed = Interlocked.Add(ref current, 0);
                Log.Report(Math.Min((double)processed / total, 0.99), "Checking");
            }, null, updateInterval, updateInterval))
            {

                if (source.Storage == StorageType.File) {
                    total = meta.Files.Count;
                    Parallel.ForEach(meta.Files, new ParallelOptions {MaxDegreeOfParallelism = AppConstants.ConcurrentRequests}, item => {
                        try {
                            UriInfo info = source.Location.Join(item.Name).Info(false);
                            if (info.Length != item.Length) {
                                throw new InvalidDataException($"Size mismatch ({info.Length} != {item.Length}) for {item.Name}");
                            }
                        }
                        catch (Exception ex) {
                            lock(locker) {
                                retVal.Add(ex);
                            }
                        }
                        // Counted whether the item passed or failed, so progress can reach the
                        // total.
                        Interlocked.Increment(ref current);
                    });
                } else {
                    total = meta.Pieces.Digests.Count;
                    Parallel.For(0, total, new ParallelOptions {MaxDegreeOfParallelism = AppConstants.ConcurrentRequests}, i => {
                        try {
                            // Each index's location is built from the source location and
                            // PieceFormat.
                            Uri pieceLocation = Piece.GetLocation(source.Location, meta, i, PieceFormat);
                            if (!pieceLocation.Exists(false))
                            {
                                throw new FileNotFoundException("Location not found", pieceLocation.OriginalString);
                            }
                        }
                        catch (Exception ex) {
                            lock (locker)
                            {
                                retVal.Add(ex);
                            }
                        }
                        Interlocked.Increment(ref current);
                    });
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reloads every piece from the source through ReleaseStream, hashes it and compares the
        /// result with the stored digest. Every failure is returned instead of thrown.
        /// </summary>
        public static List<Exception> Check(MetaFile meta, StorageSettings source) {
            List<Exception> retVal = new List<Exception>();
            object locker = new object();

            if (meta.Files.Count == 0) {
                throw new InvalidDataException("No files found");
            }

            if (meta.Pieces.Digests.Count == 0) {
                throw new InvalidDataException("No pieces found");
            }

            int piecesProcessed = 0;
            Piece.RangeForEach(meta.Pieces.Digests.Count, AppConstants.ConcurrentRequests, AppConstants.UpdateInterval, () =>
            {
                int processed = Interlocked.Add(ref piecesProcessed, 0);
                Log.Report(Math.Min((double)processed / meta.Pieces.Digests.Count, 0.99), "Checking");
            },(start, end) => {
                using (Piece currentPiece = new Piece(meta))
                {
                    using (ReleaseStream releaseStream = new ReleaseStream(meta, source))
                    {
                        // Range bounds are inclusive at both ends.
                        for (int i = start; i <= end; i++)
                        {
                            try
                            {
                                currentPiece.Load(releaseStream, i);
                                byte[] digest = currentPiece.Digest(i);
                                if (!digest.SequenceEqual(meta.Pieces.Digests[i]))
                                {
                                    throw new DigestMismatchException("Digest mismatch", meta.Pieces.Digests[i].ToHexString(),
                                        digest.ToHexString(), i);
                                }
                            }
                            catch (DigestMismatchException ex)
                            {
                                lock (locker)
                                {
                                    retVal.Add(ex);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any other failure is recorded together with a
                                // DigestMismatchException with an empty actual digest, so each
                                // unreadable piece is also listed as a mismatch for index i.
                                lock (locker)
                                {
                                    retVal.Add(ex);
                                }

                                try
                                {
                                    throw new DigestMismatchException("Digest mismatch",
                                        meta.Pieces.Digests[i].ToHexString(), "", i);
                                }
                                catch (Exception ex2)
                                {
                                    lock (locker)
                                    {
                                        retVal.Add(ex2);
                                    }
                                }
                            }
                            Interlocked.Increment(ref piecesProcessed);
                        }
                    }
                }
            });
            return retVal;
        }

        /// <summary>
        /// Unlike Check, a digest mismatch here is thrown, not collected, and each piece is
        /// verified before it is written. Returns the bytes written by all ranges together with
        /// meta.ReleaseSize.
        /// </summary>
        public static CreateResponse Create(MetaFile meta, StorageSettings source, StorageSettings target, bool overwrite)
        {
            target.Location.AbsoluteUri.FixUrlSlash(true);

            long bytesCopied = 0;
            if (meta.Files.Count == 0)
            {
                throw new InvalidDataException("No files found");
            }

            if (meta.Pieces.Digests.Count == 0)
            {
                throw new InvalidDataException("No pieces found");
            }
            int piecesProcessed = 0;
            bool singleThreaded = false;

            // Files at a non-file URI are written by one range worker at a time: each file is
            // buffered and uploaded whole.
            if (target.Storage == StorageType.File &&
                !target.Location.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                Log.Report(LogMessageType.Warning,
                    $"Concurrent requests are disabled (Target storage type is file and the target location is not a file uri)");
                singleThreaded = true;
            }

            Piece.RangeForEach(meta.Pieces.Digests.Count, singleThreaded ? 1 : AppConstants.ConcurrentRequests,
                AppConstants.UpdateInterval, () =>
                {
                    int processed = Interlocked.Add(ref piecesProcessed, 0);
                        Log.Report(Math.Min((double)processed / meta.Pieces.Digests.Count, 0.99), "Creating");
                }, (start, end) => {
                    // The open target stream and its URI persist across the pieces of one range,
                    // so consecutive requests for the same file reuse one stream.
                    Stream? currentStream = null;
                    Uri? currentFileUri = null;
                    long threadBytesCopied = 0;

                    // Lexical scope because I want these instances to be disposed after each RangeForEach call to
                    // conserve available handles
                using (Piece currentPiece = new Piece(meta))
                {
                    using (ReleaseStream releaseStream = new ReleaseStream(meta, source))
                    {
                        // An inclusive end at or past Digests.Count means the ranges cover more
                        // pieces than there are digests.
                        if (end >= meta.Pieces.Digests.Count)
                        {
                            throw new InvalidDataException("Release contains more data than expected");
                        }

                        for (int i = start; i <= end; i++)
                        {
                            // File storage splits each verified piece into storage requests, one
                            // for each target file the piece overlaps.
                            if (target.Storage == StorageType.File)
                            {
                                currentPiece.Load(releaseStream, i);
                                byte[] digest = currentPiece.Digest(i);

                                if (!digest.SequenceEqual(meta.Pieces.Digests[i]))
                                {
                                    throw new DigestMismatchException("Digest mismatch",
                                        meta.Pieces.Digests[i].ToHexString(), digest.ToHexString(), i);
                                }

                                currentPiece.ApplyFlags(Piece.Flag.None, i);
                                // Offset inside the current piece, where each request takes the
                                // next slice. A 1000-byte piece whose first 300 bytes end one file
                                // writes bytes 0-299 there and 300-999 to the next file.
                                int threadCopied = 0;

                                foreach (MetaFile.StorageRequest request in meta.BuildStorageRequests(i))
                                {
                                    Uri fileUri = target.Location.Join(request.File.Name);
                                    // Rejects names such as "../x" that join to a path outside the
                                    // target location.
                                    if (!IsInsideLocation(target.Location, fileUri))
                                    {
                                        throw new InvalidDataException($"File name {request.File.Name} resolves outside the target location");
                                    }

                                    // Underlying HttpClient does not play nice when creating concurrent requests, 
                                    // even with different URLs - random socket exceptions occur
                                    if (singleThreaded)
                                    {
                                        // In buffered mode a file is uploaded with Save only when
                                        // requests move on to a different URI. Bytes are appended
                                        // in request order with no seek.
                                        if (currentFileUri == null ||
                                            !fileUri.AbsoluteUri.Equals(currentFileUri.AbsoluteUri,
                                                StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (currentStream != null)
                                            {
                                                currentStream.Flush();
                                                currentStream.Position = 0;
                                                Retry.Do(() => currentFileUri?.Save(currentStream),
                                                    AppConstants.RetryDelay);
                                                currentStream.Close();
                                                currentStream.Dispose();
                                            }

                                            currentFileUri = fileUri;
                                            currentStream = new DiskBackedMemoryStream();
                                        }
                                    }
                                    else
                                    {
                                        // Direct mode opens a file once for each run of requests
                                        // with the same URI and seeks to each request's offset.
                                        // Ranges on other threads can then write their parts of
                                        // the same file, which FileShare.ReadWrite permits.
                                        if (currentFileUri == null ||
                                            !fileUri.AbsoluteUri.Equals(currentFileUri.AbsoluteUri,
                                                StringComparison.OrdinalIgnoreCase))
                                        {
                                            currentStream?.Flush();
                                            currentStream?.Close();
                                            currentStream?.Dispose();

                                            Retry.Do(() =>
                                                {
                                                    Directory.CreateDirectory(
                                                        Path.GetDirectoryName(fileUri.LocalPath)!);
                                                    currentStream = new FileStream(fileUri.LocalPath,
                                                        FileMode.OpenOrCreate,
                                                        FileAccess.Write, FileShare.ReadWrite);
                                                    // An older, longer copy keeps no tail.
                                                    currentStream.SetLength(request.File.Length);
                                                    currentFileUri = fileUri;
                                                }
                                                , AppConstants.RetryDelay);
                                        }

                                        currentStream!.Seek(request.FileOffset, System.IO.SeekOrigin.Begin);
                                    }

                                    currentPiece.Write(currentStream, threadCopied, request.Length);
                                    threadCopied += request.Length;
                                    threadBytesCopied += request.Length;
                                }
                            }
                            else
                            {
                                // Piece storage skips a piece whose location already exists,
                                // unless overwrite is set.
                                bool copyPiece = false;
                                Uri pieceLocation = Piece.GetLocation(target.Location, meta, i, PieceFormat);

                                Retry.Do(() =>
                                {
                                    if (overwrite || !pieceLocation.Exists(false))
                                    {
                                        copyPiece = true;
                                    }
                                }, Solid.Common.AppConstants.RetryDelay);

                                if (copyPiece)
                                {
                                    currentPiece.Load(releaseStream, i);
                                    byte[] digest = currentPiece.Digest(i);
                                    if (!digest.SequenceEqual(meta.Pieces.Digests[i]))
                                    {
                                        throw new DigestMismatchException("Digest mismatch",
                                            meta.Pieces.Digests[i].ToHexString(), digest.ToHexString(), i);
                                    }

                                    // Only the first index holding a digest is saved; later
                                    // indices with the same digest are logged and not written.
                                    int firstIndex = meta.FirstIndexByDigest(digest);
                                    if (firstIndex != i)
                                    {
                                        Log.Report(LogMessageType.Information, "Duplicate piece", new OrderedDictionary<string, object>{{"PieceIndex", i}, {"FirstIndex", firstIndex}});
                                    }
                                    else
                                    {
                                        Retry.Do(() =>
                                        {
                                            try
                                            {
                                                // The Cleaned and Cleaning bits of the target flags
                                                // are cleared before saving. The returned byte count
                                                // is added to this range's total.
                                                threadBytesCopied += currentPiece.Save(i, pieceLocation,
                                                    target.Flags & ~(Piece.Flag.Cleaned | Piece.Flag.Cleaning),
                                                    target.Password);
                                            }
                                            catch
                                            {
                                                // In case of partial writes
                                                try
                                                {
                                                    // A failed save deletes whatever reached the
                                                    // location and ignores any failure to delete. It
                                                    // then rethrows, so Retry.Do sees the error.
                                                    pieceLocation.Delete();
                                                }
                                                catch
                                                {
                                                }

                                                throw;
                                            }
                                        }, Solid.Common.AppConstants.RetryDelay);
                                    }
                                }
                            }

                            Interlocked.Increment(ref piecesProcessed);
                        }

                        // Each range adds its own total to the shared bytesCopied under a lock on
                        // meta.
                        lock (meta)
                        {
                            bytesCopied += threadBytesCopied;
                        }
                    }
                }

                        // Handle the last remaining IO before the next chunk or the end
                        Retry.Do(() =>
                        {
                            // After the range ends, the stream still open for the last file is
                            // flushed, uploaded in buffered mode, then closed and released.
                            if (currentStream != null)
                            {
                                currentStream.Flush();

                                if (singleThreaded)
                                {
                                    currentStream.Position = 0;
                                    currentFileUri?.Save(currentStream);
                                }

                                currentStream.Close();
                                currentStream.Dispose();
                                currentStream = null;
                            }
                        }, AppConstants.RetryDelay);
                    });
            // In piece mode, skipped and duplicate pieces add nothing to bytesCopied.
            return new CreateResponse(bytesCopied, meta.ReleaseSize);
        }
    }
}
