/*
 * Reads a list of locations from standard input and performs one operation on them: copy, put
 * base64 content, dump content as text, delete, list, or sync. Main passes two callbacks to the
 * inherited Run. MainStart parses the options and fills a shared TransferArgs from standard input,
 * and MainRun later reads those fields to choose and run the operation. Every operation processes
 * its items with Parallel.For or Parallel.ForEach, capped at AppConstants.ConcurrentRequests, and
 * wraps each item's I/O in Retry.Do. A NonRentrantTimer reads an Interlocked or locked counter to
 * report progress while the work runs. Sync is built from SyncCalculate, which compares two
 * listings, followed by Copy and Delete.
 */
using Mono.Options;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;
using Solid.Common.Uris;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Log = Solid.Common.Logging.Log;

namespace Solid.Transfer.ConsoleApp
{
    /// <summary>
    /// Inherits ReadLine, Run, Progress, ProgressHandler and AddOptionSet from ConsoleProgram, and
    /// every helper here is static, so all state passes through arguments, TransferArgs, or the
    /// single appProgress.
    /// </summary>
    class Program : Solid.Common.ConsoleProgram
    {
        /// <summary>
        /// Main installs this one progress object both as Log's global progress and as Progress, so
        /// every Log.Report ratio flows into it; Sync adds weighted "Copying" and "Deleting" steps
        /// to it.
        /// </summary>
        static Solid.Common.Logging.UnifiedProgress appProgress = new Solid.Common.Logging.UnifiedProgress(ConsoleProgram.ProgressHandler);

        /// <summary>
        /// Deletes every URI in deleteUris in parallel and returns how many were deleted;
        /// directories removed afterwards are not counted. When baseUri is given, it collects the
        /// ancestors that Ancestors(baseUri) yields for each file, then deletes those directories
        /// once every file delete has finished.
        /// </summary>
        private static long Delete(HashSet<Uri> deleteUris, Uri baseUri)
        {
            // Workers update this long only through Interlocked, and the timer reads it with
            // Interlocked.Add(ref x, 0), which gives an atomic read of a 64-bit value.
            long deletedItems = 0;
            // Shared by all workers and guarded by its own lock; being a set means a directory
            // shared by many files is queued once.
            HashSet<Uri> deleteDirectoryUris = new HashSet<Uri>();

            TimeSpan updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
            {
                // The ratio is capped at 0.99 so the timer never reports completion on its own;
                // for example, 50 of 200 deleted reports 0.25.
                Log.Report(Math.Min((double)Interlocked.Add(ref deletedItems, 0) / deleteUris.Count, .99), "Deleting");
            }, null, updateInterval, updateInterval))
            {
                Parallel.ForEach(
                    deleteUris,
                    new ParallelOptions() { MaxDegreeOfParallelism = AppConstants.ConcurrentRequests },
                    sourceUri =>
                    {
                        if (baseUri != null)
                        {
                            // HashSet is not thread-safe and this body runs concurrently, so each
                            // insert happens under the lock.
                            lock (deleteDirectoryUris)
                            {
                                foreach (Uri ancestor in sourceUri.Ancestors(baseUri))
                                {
                                    deleteDirectoryUris.Add(ancestor);
                                }
                            }
                        }

                        Log.Report(
                            LogMessageType.Information,
                            $"Deleting File",
                            new OrderedDictionary<string, object>()
                                {
                                    { "Source", sourceUri.OriginalString }
                                });

                        // Each delete is retried after AppConstants.RetryDelay through Retry.Do,
                        // so a transient failure does not end the parallel loop.
                        Retry.Do(() =>
                        {
                            sourceUri.Delete();
                        }, AppConstants.RetryDelay);

                        // Counted only after Retry.Do returns, so the total covers completed
                        // deletes only.
                        Interlocked.Increment(ref deletedItems);
                    });

                // Now go delete the parent directories if a baseUri was provided.
                if (baseUri != null)
                {
                    // Longer normalized paths are deeper, so children go before parents; for
                    // example, /a/b/ (length 5) is deleted before /a/ (length 3). This runs
                    // sequentially because a parent can only be removed once its children are
                    // gone.
                    foreach (Uri sourceUri in deleteDirectoryUris.OrderByDescending(o => o.AbsolutePath.FixUrlSlash(true).Length))
                    {
                        Retry.Do(() =>
                        {
                            sourceUri.Delete();
                        }, AppConstants.RetryDelay);
                    }
                }
            }

            return deletedItems;
        }

        /// <summary>
        /// Lists each input URI in parallel and returns every UriInfo found as a dictionary.
        /// startAfter and limit are passed to each URI's own List call, so the limit applies per
        /// input URI rather than to the combined result, which comes out in completion order.
        /// </summary>
        private static List<IDictionary<string, object>> List(HashSet<Uri> listUris, UriListFlag listFlags, bool ignore404, Uri startAfter, int limit)
        {
            List<UriInfo> uris = new List<UriInfo>();

            TimeSpan updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            // The timer callback only reads the count, under the same lock the workers take when
            // appending.
            using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
            {
                long count = 0;
                lock (uris)
                {
                    count = uris.Count;
                }

                Log.Report(
                    LogMessageType.Progress,
                    "Listing",
                    new OrderedDictionary<string, object>()
                    {
                        { "Found", count }
                    });
            }, null, updateInterval, updateInterval))
            {
                Parallel.ForEach(
                    listUris,
                    new ParallelOptions() { MaxDegreeOfParallelism = AppConstants.ConcurrentRequests },
                    sourceUri =>
                    {
                        // Retry.Do repeats the whole body, including the listing, until it
                        // succeeds.
                        Retry.Do(() =>
                        {
                            try
                            {
                                // A fresh list for each attempt keeps a failed attempt's partial
                                // results out of uris, so a retry cannot add the same entries
                                // twice.
                                List<UriInfo> found = new List<UriInfo>();
                                sourceUri.List(found, listFlags, startAfter, limit);
                                // Only complete results from one URI are merged, under the lock
                                // because many workers append at once.
                                lock (uris) uris.AddRange(found);
                            }
                            catch (FileNotFoundException)
                            {
                                // With ignore404 the exception is swallowed, so Retry.Do sees
                                // success and that URI adds nothing. Otherwise it is rethrown to
                                // Retry.Do.
                                if (!ignore404)
                                {
                                    throw;
                                }
                            }
                        }, AppConstants.RetryDelay);
                    });
            }

            // Runs after the using block, so the timer has already been disposed and no callback
            // reads uris during the conversion.
            return uris
                .Select(item => item.ToDictionary())
                .ToList();
        }

        /// <summary>
        /// Reads every source URI into memory, decodes it as UTF-8, and stores the strings under
        /// stopInfo["dump"], with each string at the same index as its URI.
        /// </summary>
        private static void Dump(List<Uri> sourceUris, IDictionary<string, object> stopInfo)
        {
            // Progress counter, written through Interlocked by workers and read atomically by the
            // timer.
            long dumpedItems = 0;

            // Report the progress of the dump phase.
            TimeSpan updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
            {
                Log.Report(Math.Min((double)Interlocked.Add(ref dumpedItems, 0) / sourceUris.Count, .99), "Dumping");
            }, null, updateInterval, updateInterval))
            {
                // Filled with placeholders first because the List indexer can only set existing
                // slots; this lets each parallel worker write its result at index i and keep the
                // input order.
                List<string> retVal = new List<string>(sourceUris.Count);
                for (int i = 0; i < sourceUris.Count; i++)
                {
                    retVal.Add(string.Empty);
                }

                Parallel.For(0, sourceUris.Count,
                     new ParallelOptions() { MaxDegreeOfParallelism = AppConstants.ConcurrentRequests },
                     (i) =>
                     {
                         Uri sourceUri = sourceUris[i];
                         // One buffer per item; the whole content stays in memory until it is
                         // decoded.
                         using (MemoryStream outputStream = new MemoryStream())
                         {
                             // Without the SetLength(0) below, a retry after a partial read would
                             // append to the leftover bytes and corrupt the result.
                             Retry.Do(() =>
                             {
                                 // A failed attempt may have left part of the content.
                                 outputStream.SetLength(0);
                                 using (UriStream source = sourceUri.ToReadableStream())
                                 {
                                     source.CopyTo(outputStream);
                                 }
                             }, AppConstants.RetryDelay);

                             lock (retVal)
                             {
                                 // ToArray copies only the written bytes, so the decoded string
                                 // has no trailing zero padding from the buffer's capacity.
                                 retVal[i] = Encoding.UTF8.GetString(outputStream.ToArray());
                             }

                             Interlocked.Increment(ref dumpedItems);
                         }
                     });

                // Assigns through the indexer, so an existing "dump" entry is replaced rather than
                // raising an error.
                stopInfo["dump"] = retVal;
            }
        }

        /// <summary>
        /// Writes each byte array to the target at the same index and returns the total number of
        /// bytes written; progress is measured in bytes rather than files.
        /// </summary>
        private static long Put(List<Uri> targetUris, List<byte[]> sourceFiles)
        {
            long bytesCopied = 0;
            long bytesToCopy = 0;

            // The total is summed before the count check, and it becomes the denominator of the
            // progress ratio.
            foreach (var sourceFile in sourceFiles)
            {
                bytesToCopy += sourceFile.Length;
            }

            // A mismatch happens when the input ends after a base64 line that has no target line,
            // because ReadTargetSourceB64 still adds that file.
            if (sourceFiles.Count != targetUris.Count)
            {
                throw new ArgumentException($"Source count doesn't match the target count");
            }

            // Report the progress of the copy phase.
            TimeSpan updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            // For example, 3 MB written out of 12 MB reports 0.25, capped at 0.99.
            using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
            {
                Log.Report(Math.Min((double)Interlocked.Add(ref bytesCopied, 0) / bytesToCopy, .99), "Putting");
            }, null, updateInterval, updateInterval))
            {
                Parallel.For(0, targetUris.Count,
                    new ParallelOptions() { MaxDegreeOfParallelism = AppConstants.ConcurrentRequests },
                    (i) =>
                    {
                        byte[] sourceFile = sourceFiles[i];
                        Uri targetUri = targetUris[i];

                        Log.Report(
                            LogMessageType.Information,
                            $"Putting File",
                            new OrderedDictionary<string, object>()
                            {
                                { "Target", targetUri.OriginalString }
                            });

                        Retry.Do(() =>
                        {
                            // A new read-only stream is made on each attempt, so a retry starts
                            // again at position 0.
                            using (var sourceFileStream = new MemoryStream(sourceFile, false))
                            {
                                targetUri.Save(sourceFileStream);
                                // Bytes are added only after Save returns, so a failed attempt
                                // adds nothing to the total.
                                Interlocked.Add(ref bytesCopied, sourceFileStream.Length);
                            }
                        }, AppConstants.RetryDelay);
                    });
            }

            return bytesCopied;
        }

        /// <summary>
        /// Copies each source URI to the target at the same index and returns the bytes copied,
        /// while progress counts files. A target whose path ends in '/' is treated as a directory
        /// and receives the source's file name.
        /// </summary>
        private static long Copy(List<Uri> targetUris, List<Uri> sourceUris)
        {
            long bytesCopied = 0;
            long copiedItems = 0;

            // An odd number of input lines in ReadTargetSource leaves one source without a target,
            // and that case stops here.
            if (sourceUris.Count != targetUris.Count)
            {
                throw new ArgumentException($"Source count doesn't match the target count");
            }

            // Report the progress of the copy phase.
            TimeSpan updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
            using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
            {
                Log.Report(Math.Min((double)Interlocked.Add(ref copiedItems, 0) / sourceUris.Count, .99), "Copying");
            }, null, updateInterval, updateInterval))
            {
                Parallel.For(0, targetUris.Count,
                    new ParallelOptions() { MaxDegreeOfParallelism = AppConstants.ConcurrentRequests },
                    (i) =>
                    {
                        Uri sourceUri = sourceUris[i];
                        Uri targetUri = targetUris[i];

                        // If it's a directory, concat the file name.
                        if (targetUri.AbsolutePath.EndsWith('/'))
                        {
                            targetUri = targetUri.Join(Path.GetFileName(sourceUri.LocalPath));
                        }

                        Log.Report(
                            LogMessageType.Information,
                            $"Copying File",
                            new OrderedDictionary<string, object>()
                            {
                                { "Source", sourceUri.OriginalString },
                                { "Target", targetUri.OriginalString }
                            });

                        Retry.Do(() =>
                        {
                            using (UriStream source = sourceUri.ToReadableStream())
                            {
                                // The whole source is buffered before Save is called. The cache is
                                // made fresh on each attempt, so a retry never saves partial data
                                // from an earlier attempt.
                                using (DiskBackedMemoryStream cachedStream = new DiskBackedMemoryStream())
                                {
                                    source.CopyTo(cachedStream);
                                    // CopyTo leaves the position at the end, so rewinding makes
                                    // Save read from the start instead of from the end.
                                    cachedStream.Position = 0;

                                    targetUri.Save(cachedStream);
                                    // This adds source.Length, the length the source stream
                                    // reports, after the save has finished.
                                    Interlocked.Add(ref bytesCopied, source.Length);
                                }
                            }
                        }, AppConstants.RetryDelay);

                        // Incremented outside Retry.Do, so a file that needed several attempts
                        // still counts once.
                        Interlocked.Increment(ref copiedItems);
                    });
            }

            return bytesCopied;
        }

        /// <summary>
        /// Reads one location per line, resolving each against currentDirectory, until the first
        /// line that is empty after trimming. When the collection is a HashSet, duplicate lines
        /// collapse into one entry.
        /// </summary>
        static void ReadSource(ICollection<Uri> uris, Uri currentDirectory)
        {
            // Use the standard input as files if nothing is provided.
            Log.Report(LogMessageType.Debug, "Waiting for source list");

            string uriPath = ReadLine().Trim();
            while (!string.IsNullOrEmpty(uriPath))
            {
                uris.Add(currentDirectory.Resolve(uriPath));
                uriPath = ReadLine().Trim();
            }
        }

        /// <summary>
        /// Lines alternate between source and target. For example, "a.txt", "out/", and then an
        /// empty line give one pair. When an empty line follows a source, that source is kept
        /// without a target, and callers detect this from the count check.
        /// </summary>
        static void ReadTargetSource(ICollection<Uri> sourceUris, List<Uri> targetUris, Uri currentDirectory)
        {
            // Use the standard input as files if nothing is provided.
            Log.Report(LogMessageType.Debug, "Waiting for source/target list");

            string uriPath = ReadLine().Trim();
            while (!string.IsNullOrEmpty(uriPath))
            {
                sourceUris.Add(currentDirectory.Resolve(uriPath));
                uriPath = ReadLine().Trim();

                if (!string.IsNullOrEmpty(uriPath))
                {
                    targetUris.Add(currentDirectory.Resolve(uriPath));
                    uriPath = ReadLine().Trim();
                }
            }
        }

        /// <summary>
        /// Same pairing as ReadTargetSource, but the first line of each pair is base64 content; a
        /// line that is not valid base64 makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        static void ReadTargetSourceB64(ICollection<byte[]> sourceFiles, List<Uri> targetUris, Uri currentDirectory)
        {
            // Use the standard input as files if nothing is provided.
            Log.Report(LogMessageType.Debug, "Waiting for source base64 string/target list");

            string fileLine = ReadLine().Trim();
            while (!string.IsNullOrEmpty(fileLine))
            {
                sourceFiles.Add(Convert.FromBase64String(fileLine));
                fileLine = ReadLine().Trim();

                if (!string.IsNullOrEmpty(fileLine))
                {
                    targetUris.Add(currentDirectory.Resolve(fileLine));
                    fileLine = ReadLine().Trim();
                }
            }
        }

        /// <summary>
        /// Returns sourceUri's unescaped path relative to basePath. A base ending in '/' is
        /// stripped whole; otherwise its parent directory is stripped so the file name remains. For
        /// example, base /data/ (6 characters) and source /data/sub/x.txt give "sub/x.txt". The
        /// source path must start with the computed base path.
        /// </summary>
        static private string BasePathTrim(Uri basePath, Uri sourceUri)
        {
            // Both paths are unescaped before comparing, so an escaped character such as %20
            // counts as one character on both sides and the Substring offset still lines up.
            string path = Uri.UnescapeDataString(basePath.AbsolutePath);

            // If the source ends with a '/' assume it's the entire source path .... otherwise
            // always assume the last file name should not be included.
            if (!basePath.AbsolutePath.EndsWith('/'))
            {
                // Path.GetDirectoryName returns platform separators, so backslashes are turned
                // back into URL slashes before the length is taken.
                path = Path.GetDirectoryName(path).Replace('\\', '/').FixUrlSlash(true);
            }

            // Take off the ending portion of the path.
            return Uri.UnescapeDataString(sourceUri.AbsolutePath).Substring(path.Length);
        }

        /// <summary>
        /// For each source/target pair in parallel, it lists both sides, filters them by the masks,
        /// and maps entries by their path relative to each base. Target files with no matching
        /// source are queued for deletion under their target root. Source files are queued for
        /// copying unless overwrite is off and the target has the same length and is not older.
        /// copySourceUris and copyTargetUris are filled together under one lock, so their indexes
        /// stay paired.
        /// </summary>
        protected static void SyncCalculate(
            List<Uri> sourceUris,
            List<Uri> targetUris,
            List<Uri> copySourceUris,
            List<Uri> copyTargetUris,
            List<KeyValuePair<Uri, HashSet<Uri>>> deleteList,
            string includeMask,
            string excludeMask,
            UriListFlag listFlags,
            bool overwrite)
        {
            // Walk all the path sets and add information to the sync information and file lists.
            Parallel.For(0, targetUris.Count,
                new ParallelOptions() { MaxDegreeOfParallelism = AppConstants.ConcurrentRequests },
                (i) =>
                {
                    // Shared between the listing and the progress timer; it is reused first for
                    // the source listing and then for the target listing.
                    List<UriInfo> uris = new List<UriInfo>();

                    // Source directory.
                    Uri sourceUri = sourceUris[i];

                    // Target directory.
                    Uri targetUri = targetUris[i];

                    // Create the lists and dictionaries used to compare files.
                    Dictionary<string, UriInfo> sourceList = new Dictionary<string, UriInfo>();
                    // Both dictionaries are keyed by AbsoluteUri strings, and lookups build these
                    // same full strings.
                    Dictionary<string, UriInfo> targetList = new Dictionary<string, UriInfo>();

                    // Report the progress of the scanning phase.
                    TimeSpan updateInterval = TimeSpan.FromSeconds(AppConstants.UpdateInterval);
                    using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
                    {
                        long count = 0;
                        lock (uris)
                        {
                            count = uris.Count;
                        }

                        Log.Report(LogMessageType.Progress,
                            $"Retrieving source information",
                            new OrderedDictionary<string, object>() {
                                { "Source", sourceUri.OriginalString },
                                { "Found", count }
                            });
                    }, null, updateInterval, updateInterval))
                    {
                        // Retrieve files from the source.
                        Retry.Do(() =>
                        {
                            // Clearing at the start of each attempt matters, because a retry would
                            // otherwise call Add for keys already present and throw.
                            sourceList.Clear();

                            lock (uris)
                            {
                                uris.Clear();
                            }

                            sourceUri.List(uris, listFlags);
                            lock (uris)
                            {
                                foreach (UriInfo sourceUriInfo in uris)
                                {
                                    string relativePath = BasePathTrim(sourceUri, sourceUriInfo.Location);

                                    // Exclusion is tested first, so a path matching both masks is
                                    // left out. The defaults are include "*" and an empty exclude.
                                    if (
                                        !relativePath.CompareWildcards(excludeMask, true) &&
                                        relativePath.CompareWildcards(includeMask, true))
                                    {
                                        sourceList.Add(sourceUriInfo.Location.AbsoluteUri, sourceUriInfo);
                                    }
                                }
                            }
                        }, AppConstants.RetryDelay);
                    }

                    using (NonRentrantTimer progressTimer = new NonRentrantTimer((_) =>
                    {
                        long count = 0;
                        lock (uris)
                        {
                            count = uris.Count;
                        }

                        Log.Report(LogMessageType.Progress,
                            $"Retrieving target information",
                            new OrderedDictionary<string, object>()
                            {
                                { "Target", targetUri.OriginalString },
                                { "Found", count }
                            });
                    }, null, updateInterval, updateInterval))
                    {
                        // Retrieve files from the destination.
                        Retry.Do(() =>
                        {
                            // The try sits inside Retry.Do, so a missing target is not retried. It
                            // leaves targetList empty, which means everything is copied and
                            // nothing is deleted.
                            try
                            {
                                targetList.Clear();
                                lock (uris)
                                {
                                    uris.Clear();
                                }

                                targetUri.List(uris, listFlags);
                                lock (uris)
                                {
                                    foreach (UriInfo targetUriInfo in uris)
                                    {
                                        // The same masks filter the target, so a target file that
                                        // is excluded is never scheduled for deletion.
                                        string relativePath = BasePathTrim(targetUri, targetUriInfo.Location);

                                        // Calulate _when_ targets should be deleted.
                                        if (
                                            !relativePath.CompareWildcards(excludeMask, true) &&
                                            relativePath.CompareWildcards(includeMask, true))
                                        {
                                            targetList.Add(targetUriInfo.Location.AbsoluteUri, targetUriInfo);
                                        }
                                    }
                                }
                            }
                            catch (FileNotFoundException) { }
                        }, AppConstants.RetryDelay);
                    }

                    // Now do the differencing.
                    Log.Report(LogMessageType.Progress, $"Differencing", new OrderedDictionary<string, object>()
                        {
                            { "source", sourceUri.OriginalString },
                            { "target", targetUri.OriginalString }
                        });

                    // A location that is a file is relative to its folder, as in BasePathTrim.
                    string sourceBase = sourceUri.AbsoluteUri.Substring(0, sourceUri.AbsoluteUri.LastIndexOf('/') + 1);
                    string targetBase = targetUri.AbsoluteUri.Substring(0, targetUri.AbsoluteUri.LastIndexOf('/') + 1);

                    // First go through all the targets to see if we need to remove any files.
                    HashSet<Uri> deleteTargetUris = new HashSet<Uri>();
                    foreach (UriInfo targetItem in targetList.Values)
                    {
                        // The match is a case-insensitive prefix test; any listed item outside
                        // targetUri aborts the whole calculation.
                        if (!targetItem.Location.AbsoluteUri.StartsWith(targetUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException($"({targetUri.AbsolutePath}) is not a child of ({targetItem.Location.AbsolutePath})");
                        }

                        string sourceTargetUri = sourceBase + targetItem.Location.AbsoluteUri.Substring(targetBase.Length);
                        if (!sourceList.ContainsKey(sourceTargetUri))
                        {
                            deleteTargetUris.Add(targetItem.Location);
                        }
                    }

                    // Schedule deletions, if they exist.
                    if (deleteTargetUris.Count > 0)
                    {
                        // Many pairs finish at once, so additions to the shared list are locked.
                        lock (deleteList)
                        {
                            // targetUri is later passed to Delete as its base, so directories
                            // emptied by these deletions are removed as well.
                            deleteList.Add(new KeyValuePair<Uri, HashSet<Uri>>(targetUri, deleteTargetUris));
                        }
                    }

                    // Now check which source files are needed.
                    foreach (UriInfo sourceItem in sourceList.Values)
                    {
                        if (!sourceItem.Location.AbsoluteUri.StartsWith(sourceUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException($"({sourceUri.AbsolutePath}) is not a child of ({sourceItem.Location.AbsolutePath})");
                        }

                        // Assume we need to include this file to transfer.
                        string targetSourceUri = targetBase + sourceItem.Location.AbsoluteUri.Substring(sourceBase.Length);

                        // Assume we are going to copy the file.
                        bool keep = true;

                        // If we are not overwriting files, make more checks.
                        if (!overwrite)
                        {
                            // An empty targetList, such as when the target does not exist, skips
                            // the lookup and keeps the file.
                            if (
                                targetList.Count > 0 &&
                                targetList.TryGetValue(targetSourceUri, out UriInfo targetItem)
                            )
                            {
                                // The sizes are the same AND the source time is older than or equal to our target.
                                if (
                                    sourceItem.Length == targetItem.Length &&
                                    sourceItem.ModifiedTime <= targetItem.ModifiedTime)
                                {
                                    // No need to keep the file around
                                    keep = false;
                                }
                            }
                        }

                        // Do we need to keep the file? .. Schedule it.
                        if (keep)
                        {
                            // A single lock covers both lists, so an item and its target always
                            // land at the same index.
                            lock (copySourceUris)
                            {
                                Uri targetCalcUri = new Uri(targetSourceUri);

                                copySourceUris.Add(sourceItem.Location);
                                copyTargetUris.Add(targetCalcUri);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Computes the copy and delete plans with SyncCalculate and then either reports them (dry
        /// run) or carries them out, recording FilesCopied, BytesCopied and Deleted in stopInfo
        /// when there is work for them.
        /// </summary>
        static void Sync(List<Uri> targetUris, List<Uri> sourceUris, string includeMask, string excludeMask, UriListFlag listFlags, bool overwrite, bool dryRun, IDictionary<string, object> stopInfo)
        {
            List<Uri> copySourceUris = new List<Uri>();
            List<Uri> copyTargetUris = new List<Uri>();

            List<KeyValuePair<Uri, HashSet<Uri>>> deleteList = new List<KeyValuePair<Uri, HashSet<Uri>>>();

            SyncCalculate(sourceUris,
                targetUris,
                copySourceUris,
                copyTargetUris,
                deleteList,
                includeMask,
                excludeMask,
                listFlags,
                overwrite
            );

            // This runs after SyncCalculate, which only walks targetUris.Count pairs, so an extra
            // source line is ignored there and the mismatch is raised here.
            if (sourceUris.Count != targetUris.Count)
            {
                throw new ArgumentException($"Source count doesn't match the target count");
            }

            // Is this just a dry run?
            if (dryRun)
            {
                long bytesCopied = 0;
                // A dry run fetches Info() for each planned source one at a time, without
                // Retry.Do, only to total the bytes that would be copied.
                for (int i = 0; i < copySourceUris.Count; i++)
                {
                    UriInfo info = copySourceUris[i].Info();

                    bytesCopied += info.Length;
                    Log.Report(
                        LogMessageType.Progress,
                        $"Copy",
                        new OrderedDictionary<string, object>()
                        {
                            {"source", copySourceUris[i].OriginalString },
                            {"target", copyTargetUris[i].OriginalString }
                        });
                }

                // In a dry run these counts describe the plan; nothing has been copied or deleted.
                stopInfo.Add("FilesCopied", copySourceUris.Count);
                stopInfo.Add("BytesCopied", bytesCopied);

                long items = 0;
                foreach (KeyValuePair<Uri, HashSet<Uri>> pair in deleteList)
                {
                    foreach (Uri uri in pair.Value)
                    {
                        Log.Report(
                            LogMessageType.Progress,
                            $"Delete",
                            new OrderedDictionary<string, object>()
                            {
                                {"source", uri.OriginalString }
                            });

                        items++;
                    }
                }

                stopInfo.Add("Deleted", items);
            }
            else
            {
                // Execute the copy and deletion.
                if (copySourceUris.Count > 0)
                {
                    // Steps are added only for phases that have work. Copying gets weight 0.9 and
                    // deleting 0.1, because copying is expected to dominate.
                    appProgress.AddStep("Copying", 0.9);
                }

                if (deleteList.Count > 0)
                {
                    appProgress.AddStep("Deleting", 0.1);
                }

                if (copySourceUris.Count > 0)
                {
                    appProgress.SetStep("Copying");

                    // Copy takes targets first and sources second, the reverse of the order passed
                    // to SyncCalculate. Copies finish before any deletion starts.
                    stopInfo.Add("BytesCopied", Program.Copy(copyTargetUris, copySourceUris));
                    stopInfo.Add("FilesCopied", copySourceUris.Count);
                }

                if (deleteList.Count > 0)
                {
                    appProgress.SetStep("Deleting");

                    long deletedItems = 0;
                    foreach (KeyValuePair<Uri, HashSet<Uri>> deleteItem in deleteList)
                    {
                        // Each target root is deleted in its own call, one after another, with its
                        // root as the base for directory cleanup.
                        deletedItems += Program.Delete(deleteItem.Value, deleteItem.Key);
                    }

                    stopInfo.Add("Deleted", deletedItems);
                }
            }
        }

        /// <summary>
        /// Holds every parsed option and every line read from standard input. MainStart fills it
        /// and MainRun consumes it through the same instance captured in Main.
        /// </summary>
        class TransferArgs
        {
            /// <summary>
            /// Stays null unless --base is given, and in that case Delete removes only files, never
            /// directories.
            /// </summary>
            public Uri BaseUri;

            public bool Copy;
            public bool Dump;
            public bool Delete;
            public bool List;
            public bool Put;
            public bool Sync;

            public bool DryRun;

            /// <summary>
            /// Used by copy, dump and sync, with each source at the same index as its target.
            /// </summary>
            public List<Uri> SourceUris = new List<Uri>();
            public List<Uri> TargetUris = new List<Uri>();
            /// <summary>
            /// Decoded content for put, paired by index with TargetUris.
            /// </summary>
            public List<byte[]> SourceFiles = new List<byte[]>();

            /// <summary>
            /// Used by delete and list; being a set means repeated input lines are processed once.
            /// </summary>
            public HashSet<Uri> SetUris = new HashSet<Uri>();

            public bool Overwrite;
            public bool Ignore404;
            public bool Hidden;
            public bool System;
            public Uri StartAfter;

            /// <summary>
            /// Stays 0 when --limit is not given, and that value is passed unchanged to each List
            /// call.
            /// </summary>
            public int Limit;

            public string ExcludeMask = string.Empty;
            /// <summary>
            /// The defaults include every path and exclude none.
            /// </summary>
            public string IncludeMask = "*";
        }

        /// <summary>
        /// Parses the options, reads the matching input from standard input for the first operation
        /// flag set, and records what will run in startInfo.
        /// </summary>
        static void MainStart(string[] args, IDictionary<string, object> startInfo, TransferArgs parsedArgs)
        {
            // Relative paths from options and input lines are resolved against this directory URI.
            Uri currentDirectory = new Uri(Directory.GetCurrentDirectory()).FixSlash(true);

            OptionSet commonOptions = new OptionSet()
                    .Add("copy", "copy file", v => parsedArgs.Copy = v != null)
                    .Add("delete", "delete files or empty directories", v => parsedArgs.Delete = v != null)
                    .Add("dump", "dump file to stop info", v => parsedArgs.Dump = v != null)
                    .Add("list", "list contents of files/directories recursively", v => parsedArgs.List = v != null)
                    .Add("put", "copy base64 encoded strings to files", v => parsedArgs.Put = v != null)
                    .Add("sync", "sync file/directories", v => parsedArgs.Sync = v != null);

            OptionSet deleteOptions = new OptionSet()
                    .Add("base=", "root directory", v => parsedArgs.BaseUri = currentDirectory.Resolve(v));

            OptionSet listOptions = new OptionSet()
                    .Add("hidden", "include hidden files", v => parsedArgs.Hidden = v != null)
                    .Add("ignore_404", "don't retry on file not found", v => parsedArgs.Ignore404 = v != null)
                    .Add("system", "include system files", v => parsedArgs.System = v != null)
                    .Add("start_after=", "start after specific location", v => parsedArgs.StartAfter = currentDirectory.Resolve(v))
                    .Add<int?>("limit=", "limit the number of files returned", v => parsedArgs.Limit = v ?? 0);

            OptionSet syncOptions = new OptionSet()
                    .Add("dry_run", "calculate the copies without actually running them", v => parsedArgs.DryRun = v != null)
                    .Add("exclude=", "semicolon delimited list of exclude wildcard filters", v => parsedArgs.ExcludeMask = v)
                    .Add("hidden", "include hidden files", v => parsedArgs.Hidden = v != null)
                    .Add("include=", "semicolon delimited list of include wildcard filters", v => parsedArgs.IncludeMask = v)
                    .Add("overwrite", "overwrite pre-existing files", v => parsedArgs.Overwrite = v != null)
                    .Add("system", "include system files", v => parsedArgs.System = v != null);


            ConsoleProgram.AddOptionSet(commonOptions, args);
            // parsedArgs.Delete, List and Sync are passed by value, so each call gets whatever the
            // common option set's callbacks have assigned by the time it runs.
            ConsoleProgram.AddOptionSet("delete", parsedArgs.Delete, deleteOptions, args);
            ConsoleProgram.AddOptionSet("list", parsedArgs.List, listOptions, args);
            ConsoleProgram.AddOptionSet("sync", parsedArgs.Sync, syncOptions, args);
            ConsoleProgram.AddDefaultOptionSets();

            // Only the first flag in the order copy, put, dump, delete, list, sync reads input.
            if (parsedArgs.Copy)
            {
                Program.ReadTargetSource(parsedArgs.SourceUris, parsedArgs.TargetUris, currentDirectory);

                startInfo.Add("Operation", "Copy");
                startInfo.Add("Source", parsedArgs.SourceUris);
                startInfo.Add("Target", parsedArgs.TargetUris);
            }
            else if (parsedArgs.Put)
            {
                Program.ReadTargetSourceB64(parsedArgs.SourceFiles, parsedArgs.TargetUris, currentDirectory);

                startInfo.Add("Operation", "Put");
                startInfo.Add("Target", parsedArgs.TargetUris);
            }
            else if (parsedArgs.Dump)
            {
                Program.ReadSource(parsedArgs.SourceUris, currentDirectory);

                startInfo.Add("Operation", "Dump");
                startInfo.Add("Source", parsedArgs.SourceUris);
            }
            else if (parsedArgs.Delete)
            {
                Program.ReadSource(parsedArgs.SetUris, currentDirectory);
                
                startInfo.Add("Operation", "Delete");
                startInfo.Add("Target", parsedArgs.SetUris);
            }
            else if (parsedArgs.List)
            {
                Program.ReadSource(parsedArgs.SetUris, currentDirectory);

                startInfo.Add("Operation", "List");
                startInfo.Add("Source", parsedArgs.SetUris);
                startInfo.Add("Limit", parsedArgs.Limit);
                startInfo.Add("Ignore404", parsedArgs.Ignore404);
                startInfo.Add("Hidden", parsedArgs.Hidden);
                // An empty string is recorded when no start_after option was given.
                startInfo.Add("StartAfter", parsedArgs.StartAfter != null ? parsedArgs.StartAfter.OriginalString : string.Empty);
                startInfo.Add("System", parsedArgs.System);
            }
            else if (parsedArgs.Sync)
            {
                Program.ReadTargetSource(parsedArgs.SourceUris, parsedArgs.TargetUris, currentDirectory);

                startInfo.Add("Operation", "Sync");
                startInfo.Add("DryRun", parsedArgs.DryRun);
                startInfo.Add("Include", parsedArgs.IncludeMask);
                startInfo.Add("Exclude", parsedArgs.ExcludeMask);
                startInfo.Add("Overwrite", parsedArgs.Overwrite);
                startInfo.Add("Hidden", parsedArgs.Hidden);
                startInfo.Add("System", parsedArgs.System);
                startInfo.Add("Source", parsedArgs.SourceUris);
                startInfo.Add("Target", parsedArgs.TargetUris);
            }
            else
            {
                // With no operation flag, nothing is read from standard input.
                startInfo.Add("Operation", "None");
            }
        }

        /// <summary>
        /// Runs the operation whose flag is set and records its results in stopInfo; every path
        /// shown returns 0, and exceptions thrown by the operations are not caught here.
        /// </summary>
        static int MainRun(IDictionary<string, object> stopInfo, TransferArgs parsedArgs)
        {
            int retVal = 0;

            if (parsedArgs.Copy)
            {
                stopInfo.Add("BytesCopied", Program.Copy(parsedArgs.TargetUris, parsedArgs.SourceUris));
                stopInfo.Add("FilesCopied", parsedArgs.SourceUris.Count);
            }
            else if (parsedArgs.Dump)
            {
                Program.Dump(parsedArgs.SourceUris, stopInfo);
            }
            else if (parsedArgs.Put)
            {
                stopInfo.Add("BytesCopied", Program.Put(parsedArgs.TargetUris, parsedArgs.SourceFiles));
                stopInfo.Add("FilesCopied", parsedArgs.SourceFiles.Count);
            }
            else if (parsedArgs.Delete)
            {
                stopInfo.Add("Deleted", Program.Delete(parsedArgs.SetUris, parsedArgs.BaseUri));
            }
            else if (parsedArgs.List)
            {
                // The list flags come only from the hidden and system options, which are
                // registered for list and sync.
                UriListFlag flags = 0;
                if (parsedArgs.Hidden) flags |= UriListFlag.Hidden;
                if (parsedArgs.System) flags |= UriListFlag.System;

                var found = Program.List(parsedArgs.SetUris, flags, parsedArgs.Ignore404, parsedArgs.StartAfter, parsedArgs.Limit);
                // Each entry is the dictionary form of one UriInfo produced by List.
                stopInfo.Add("Found", found);
                stopInfo.Add("FilesFound", found.Count);
            }
            else if (parsedArgs.Sync)
            {
                UriListFlag flags = 0;
                if (parsedArgs.Hidden) flags |= UriListFlag.Hidden;
                if (parsedArgs.System) flags |= UriListFlag.System;

                Program.Sync(
                    parsedArgs.TargetUris,
                    parsedArgs.SourceUris,
                    parsedArgs.IncludeMask,
                    parsedArgs.ExcludeMask,
                    flags,
                    parsedArgs.Overwrite,
                    parsedArgs.DryRun,
                    stopInfo);
            }

            return retVal;
        }

        /// <summary>
        /// The progress object is installed before Run, so reports from both callbacks reach it.
        /// Both lambdas capture the same parsedArgs, which is how MainRun sees what MainStart
        /// parsed.
        /// </summary>
        public static void Main(string[] args)
        {
            TransferArgs parsedArgs = new TransferArgs();
            Log.SetGlobalProgress(appProgress);
            Progress = appProgress;

            Run(
                startInfo => { MainStart(args, startInfo, parsedArgs); },
                stopInfo => { return MainRun(stopInfo, parsedArgs); }
            );
        }
    }
}
