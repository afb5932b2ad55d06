/*
 * Scans, checks, creates and deletes releases described by a MetaFile. Delete, Check and Create
 * load the metafile through LoadMetaFile, which also fills file offsets and the info hash; Scan
 * instead recomputes the digests of a MetaFile already in memory. The piece work runs a
 * ReleaseEnum over a ReleaseStream, with OnPiece or OnPieceThread callbacks that hash each piece
 * and then record it, compare it or write it out. A target holds either whole files under one
 * location, or pieces named by digest inside a folder named by the info hash; Delete and Create
 * build the same piece paths. For s3 targets with a user, a private Status reporter posts start,
 * update, complete and error events around the work, and remote calls go through Retry.Do with the
 * shared RetryDelay and RetryCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;

namespace Solid.Common
{
    public class Release
    {
        /// <summary>
        /// Delay in seconds handed to every Retry.Do call in this class, as
        /// TimeSpan.FromSeconds(RetryDelay).
        /// </summary>
        public static int RetryDelay = 30;
        /// <summary>
        /// Count handed to every Retry.Do call in this class, next to RetryDelay.
        /// </summary>
        public static int RetryCount = 5;
        public delegate bool    StatusExceptionDelegate         (Exception Ex);
        /// <summary>
        /// Decides whether a Status reporter stays enabled after a failed Start. The default
        /// returns false, so the first such failure turns off later Start, Complete and Progress
        /// posts for that reporter.
        /// </summary>
        public static StatusExceptionDelegate     OnStatusException = delegate (Exception Ex) { return false; };

        /// <summary>
        /// Posts JSON status events through StatusAPI.Post. Instances exist only for s3 targets, so
        /// callers hold a possibly null reference and call it with ?. each time.
        /// </summary>
        private class Status : StatusAPI
        {
            /// <summary>
            /// Returns null unless Target is an s3 URI (scheme compared in lower case) with a
            /// non-empty user. A null Target also gives null, because the ?. chain short-circuits
            /// before ToLower.
            /// </summary>
            public static Status Create(Uri Target)
            {
                Status MyStatus = null;

                if (Target?.Scheme.ToLower() == "s3")
                {
                    MyStatus = new Status();
                    MyStatus.User = Target.User();
                    MyStatus.Password = Target.Password();
                    if (string.IsNullOrEmpty(MyStatus.User))
                        MyStatus = null;
                }

                return MyStatus;
            }

            /// <summary>
            /// Cleared when OnStatusException returns false. Start, Complete and Progress then
            /// return at once; Error ignores this flag.
            /// </summary>
            bool Enabled = true;

            private Status()
            {
            }

            /// <summary>
            /// Builds type, action, event and target (the info hash in hex), nests any extra
            /// properties under status, and posts with retries. Rejections with HTTP 401 or 403,
            /// whether direct or as the last inner exception of an AggregateException, are rethrown
            /// so a credential problem stops the caller. Any other failure is passed to
            /// OnStatusException and does not stop the release.
            /// </summary>
            public void Start(MetaFile Meta, string StatusType, string Action, params JProperty [] ExtraProperties)
            {
                if (!Enabled)
                    return;

                try
                {
                    var Properties = new List<JProperty>();

                    Properties.Add(new JProperty("type", StatusType));
                    Properties.Add(new JProperty("action", Action));
                    Properties.Add(new JProperty("event", "Start"));
                    Properties.Add(new JProperty("target", Meta.InfoHash.ToHexString()));
                    
                    if (ExtraProperties != null && ExtraProperties.Length > 0)
                        Properties.Add(new JProperty("status", new JObject(ExtraProperties)));

                    Retry.Do(() =>
                    {
                        Post(new JObject(Properties));
                    }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
                }
                catch (AggregateException Ex)
                {
                    // Only the last inner exception is checked for an HTTP status, so a 401 or 403
                    // raised on an earlier attempt is not rethrown by itself.
                    var InnerEx = Ex.InnerExceptions.Last() as System.Net.WebException;
                    if (InnerEx != null)
                    {
                        var Response = (InnerEx.Response as System.Net.HttpWebResponse);
                        if (Response != null && (Response.StatusCode == System.Net.HttpStatusCode.Unauthorized || Response.StatusCode == System.Net.HttpStatusCode.Forbidden))
                            throw;
                    }
                    Enabled = OnStatusException(Ex);
                }
                catch (System.Net.WebException Ex)
                {
                    var Response = (Ex.Response as System.Net.HttpWebResponse);
                    if (Response != null && (Response.StatusCode == System.Net.HttpStatusCode.Unauthorized || Response.StatusCode == System.Net.HttpStatusCode.Forbidden))
                        throw;
                    Enabled = OnStatusException(Ex);
                }
                catch (Exception Ex)
                {
                    Enabled = OnStatusException(Ex);
                }
            }

            /// <summary>
            /// Same payload as Start but with event Complete. It has no catch, so a post that still
            /// fails after the retries reaches the caller.
            /// </summary>
            public void Complete(MetaFile Meta, string StatusType, string Action, params JProperty[] ExtraProperties)
            {
                if (!Enabled)
                    return;

                var Properties = new List<JProperty>();

                Properties.Add(new JProperty("type", StatusType));
                Properties.Add(new JProperty("action", Action));
                Properties.Add(new JProperty("event", "Complete"));
                Properties.Add(new JProperty("target", Meta.InfoHash.ToHexString()));

                if (ExtraProperties != null && ExtraProperties.Length > 0)
                    Properties.Add(new JProperty("status", new JObject(ExtraProperties)));

                Retry.Do(() =>
                {
                    Post(new JObject(Properties));
                }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
            }

            /// <summary>
            /// Sends event Complete with an extra error property from Ex.ToJSON(). Every failure,
            /// including one from a null Meta, is swallowed, so reporting never hides the exception
            /// the caller is about to rethrow.
            /// </summary>
            public void Error(MetaFile Meta, string StatusType, string Action, Exception Ex, params JProperty[] ExtraProperties)
            {
                try
                {
                    var Properties = new List<JProperty>();

                    Properties.Add(new JProperty("type", StatusType));
                    Properties.Add(new JProperty("action", Action));
                    Properties.Add(new JProperty("event", "Complete"));
                    Properties.Add(new JProperty("target", Meta.InfoHash.ToHexString()));
                    Properties.Add(new JProperty("error", Ex.ToJSON()));

                    if (ExtraProperties != null && ExtraProperties.Length > 0)
                        Properties.Add(new JProperty("status", new JObject(ExtraProperties)));

                    Retry.Do(() =>
                    {
                        Post(new JObject(Properties));
                    }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Unlike Start and Complete, the status object here always exists and holds progress
            /// with the extra properties merged beside it. For example, progress 40 with a path
            /// property posts {"progress":40,"path":...}. Post failures are not caught.
            /// </summary>
            public void Progress(MetaFile Meta, string StatusType, string Action, double Progress, params JProperty[] ExtraProperties)
            {
                if (!Enabled)
                    return;

                var StatusProperties = new List<JProperty>();
                StatusProperties.Add(new JProperty("progress", Progress));
                if (ExtraProperties != null && ExtraProperties.Length > 0)
                    foreach (var ExtraProperty in ExtraProperties)
                        StatusProperties.Add(ExtraProperty);

                var Properties = new List<JProperty>();

                Properties.Add(new JProperty("type", StatusType));
                Properties.Add(new JProperty("action", Action));
                Properties.Add(new JProperty("event", "Update"));
                Properties.Add(new JProperty("target", Meta.InfoHash.ToHexString()));
                Properties.Add(new JProperty("status", new JObject(StatusProperties)));

                Retry.Do(() =>
                {
                    Post(new JObject(Properties));
                }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
            }
        }

        /// <summary>
        /// Case-insensitive: "piece" or "PIECE" gives Piece; null, empty or any other text gives
        /// File.
        /// </summary>
        public static ReleaseType TypeFromString(string Str)
        {
            if (!string.IsNullOrEmpty(Str))
                if (Str.ToLower() == "piece")
                    return ReleaseType.Piece;
            return ReleaseType.File;
        }

        /// <summary>
        /// Inverse of TypeFromString for the two types; every type other than Piece maps to "file".
        /// </summary>
        public static string StringFromType(ReleaseType RType)
        {
            if (RType == ReleaseType.Piece)
                return "piece";
            return "file";
        }

        /// <summary>
        /// The load is retried, but the offset and info hash steps are not. Those two steps are
        /// needed before use, because status events and piece paths read Meta.InfoHash.
        /// </summary>
        private static MetaFile LoadMetaFile(Uri MetaFileUri)
        {
            MetaFile Meta = null;
            Retry.Do(() =>
            {
                Meta = JsonFile.Load<MetaFile>(MetaFileUri);
            }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
            Meta.GenerateFileOffsets();
            Meta.GenerateInfoHash();
            return Meta;
        }

        /// <summary>
        /// Recomputes every piece digest of Meta in place with the given piece settings. It clears
        /// digests, padding and masks first, so nothing from an earlier scan is left. It throws
        /// NotSupportedException when there are no files.
        /// </summary>
        public static void Scan(AsyncWorker Worker, MetaFile Meta, int ConcurrentPieces, string PieceAlgorithm, int PieceLength, int MaxFilesPerPiece, bool Rollsum, bool PieceHashPadding)
        {
            Meta.Pieces.Digests.Clear();

            Meta.StripPadding();
            Meta.PieceLength = PieceLength;
            Meta.MaxFilesPerPiece = MaxFilesPerPiece;
            Meta.Masks.Clear();

            if (Meta.Files.Count == 0)
                throw new NotSupportedException("No files found");

            // Any casing of "sha1" is stored as null; any other name is stored unchanged and later
            // passed to HashAlgorithm.Create.
            if (!PieceAlgorithm.Equals("sha1", StringComparison.OrdinalIgnoreCase))
                Meta.PieceHashAlgorithm = PieceAlgorithm;
            else
                Meta.PieceHashAlgorithm = null;

            // Rollsum starts with an empty padding list. Without it, padding is set to null and
            // ZeroFilePadding is applied.
            if (Rollsum)
            {
                Meta.Padding = new List<MetaFile.PaddingContainer>();
            }
            else {
                Meta.Padding = null;
                Meta.ZeroFilePadding();
            }

            // HashPadding is false when padding must not be hashed and null otherwise. Every
            // reader uses ?? true, so null means the inflated, padded bytes are hashed.
            if (!PieceHashPadding)
                Meta.Pieces.HashPadding = false;
            else
                Meta.Pieces.HashPadding = null;

            object Lock = new object();
            var Release = new ReleaseEnum();

            Release.OnProgress = (double Progress) => {
                Worker.ReportProgress(Progress, "Scanning");
            };

            // Appends a null placeholder for each piece, so that OnPieceThread can assign
            // Digests[Index] rather than append in thread completion order.
            Release.OnPiece = (int Index, byte[] Buffer, int BufferUsed) =>
            {
                lock (Lock)
                {
                    Meta.Pieces.Digests.Add(null);
                }
            };

            Release.OnPieceThread = (int Index, byte[] Buffer, int BufferUsed) =>
            {
                byte[] Digest = null;

                if (Meta.Pieces.HashPadding ?? true)
                {
                    int BytesUsed = 0;
                    // Offset regeneration and Inflate both work on the shared Meta, so they run
                    // under the same lock as the digest list. Only the hash itself runs outside
                    // the lock.
                    lock (Lock)
                    {
                        Meta.GenerateFileOffsets();
                        BytesUsed = Piece.Inflate(Meta, Index, Buffer, BufferUsed);
                    }
                    Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BytesUsed);
                }
                else
                {
                    Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BufferUsed);
                }

                lock (Lock)
                {
                    Meta.Pieces.Digests[Index] = Digest;
                }
            };

            // The stream is opened with a null source in File mode, so the data is read from the
            // locations recorded in Meta.
            using (var RS = new ReleaseStream(Meta, null, ReleaseType.File))
            {
                Release.PieceParallel(Worker, RS, new PieceSplit(Meta), ConcurrentPieces);
                RS.Close();
            }
        }

        /// <summary>
        /// Appends RelativePath to Target after FixUrlSlash(true), then requires the resulting
        /// AbsoluteUri to still start with that base, ignoring case. If the Uri parser resolves the
        /// path elsewhere, for example by climbing with .., it throws InvalidDataException instead
        /// of returning a location outside Target.
        /// </summary>
        private static Uri ChildUri(Uri Target, string RelativePath)
        {
            string Base = Target.AbsoluteUri.FixUrlSlash(true);
            Uri Result = new Uri($"{Base}{RelativePath}");
            if (!Result.AbsoluteUri.StartsWith(Base, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{RelativePath} is outside of the target location");
            return Result;
        }

        /*
            Delete
        */

        private static HashSet<Uri> DeleteFiles(MetaFile Meta, Uri Target)
        {
            HashSet<Uri> Result = new HashSet<Uri>();

            // With a target, each file name is resolved under it through ChildUri. Without one,
            // the file's recorded Location is used, and a file lacking both stops the whole
            // delete. The HashSet drops duplicate URIs.
            foreach (var File in Meta.Files)
            {
                if (Target != null && !string.IsNullOrEmpty(Target.AbsoluteUri))
                {
                    Result.Add(ChildUri(Target, File.Name.FixUrlSlash(false)));
                }
                else {
                    if (File.Location != null)
                        Result.Add(File.Location);
                    else
                        throw new FileNotFoundException("{0} location not found", File.Name);
                }
            }

            return Result;
        }

        /// <summary>
        /// Builds Target/&lt;info hash hex&gt;/&lt;digest hex&gt;.solidpiece for every digest, the
        /// same layout Create uses for piece targets. Identical digests collapse into one entry.
        /// </summary>
        private static HashSet<Uri> DeletePieces(MetaFile Meta, Uri Target)
        {
            HashSet<Uri> Result = new HashSet<Uri>();

            if (Target == null)
                throw new DirectoryNotFoundException("Target location not found");

            foreach (var Digest in Meta.Pieces.Digests)
                Result.Add(new Uri($"{Target.AbsoluteUri.FixUrlSlash(true)}{Meta.InfoHash.ToHexString()}/{Digest.ToHexString()}.solidpiece"));

            return Result;
        }

        /// <summary>
        /// Deletes the release's files or pieces, then the metafile if it lies under Target, then
        /// the emptied directories. StatusUpdate is non-null only when Target is an s3 URI, so
        /// arguments that read Target.AbsoluteUri are evaluated only then: ?. skips argument
        /// evaluation on null.
        /// </summary>
        public static void Delete(AsyncWorker Worker, Uri MetaFileUri, ReleaseType TargetType, Uri Target)
        {
            DateTime StartTime = DateTime.Now;
            var Meta = LoadMetaFile(MetaFileUri);
            int LastReportedProgress = -1;

            int CurrentCount = 0;
            DateTime LastStatusUpdate = DateTime.MinValue;
            var StatusUpdate = Status.Create(Target);

            try
            {
                StatusUpdate?.Start(Meta, "Release", "Delete", new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)));

                HashSet<Uri> FilesToDelete = new HashSet<Uri>();

                if (TargetType == ReleaseType.File)
                    FilesToDelete = DeleteFiles(Meta, Target);
                else
                    FilesToDelete = DeletePieces(Meta, Target);

                // Target itself is included, so it is removed after its contents.
                HashSet<Uri> DirsToDelete = new HashSet<Uri>();
                if (Target != null)
                    DirsToDelete.Add(Target);

                foreach (var FileUri in FilesToDelete)
                {
                    Retry.Do(() => {
                        FileUri.Delete();
                    }, TimeSpan.FromSeconds(RetryDelay), RetryCount);

                    // Every directory that Ancestors returns between the file and Target is
                    // recorded for removal after all files are gone.
                    if (Target != null)
                        foreach (var DirUri in FileUri.Ancestors(Target))
                            DirsToDelete.Add(DirUri);

                    CurrentCount++;

                    var CurrentUpdate = DateTime.UtcNow;
                    // LastStatusUpdate starts at MinValue, so the first deleted file always
                    // reports; after that, reports come at most once every 30 seconds.
                    if ((CurrentUpdate - LastStatusUpdate).TotalSeconds >= 30)
                    {
                        // Dividing by Count + 1 keeps progress below 100 while deleting. For
                        // example, with 3 files the first deletion reports 1/4, which is 25, and
                        // the last reports 3/4, which is 75.
                        int CurrentProgress = (int)(((double)CurrentCount / ((double)FilesToDelete.Count + 1)) * 100d);
                        if (LastReportedProgress < CurrentProgress)
                        {
                            Worker.ReportProgress(CurrentProgress, "Deleting");
                            LastReportedProgress = CurrentProgress;
                            StatusUpdate?.Progress(Meta, "Release", "Delete", CurrentProgress, new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)));
                            LastStatusUpdate = CurrentUpdate;
                        }
                    }
                }

                if (Target != null)
                {
                    // The metafile is removed only when its URI starts with Target plus a trailing
                    // slash, compared in lower case. Its parent directories are then added to the
                    // list as well.
                    if (MetaFileUri.AbsoluteUri.ToLower().StartsWith(Target.AbsoluteUri.ToLower().FixUrlSlash(true)))
                    {
                        foreach (var DirUri in MetaFileUri.Ancestors(Target))
                            DirsToDelete.Add(DirUri);

                        Retry.Do(() => {
                            MetaFileUri.Delete();
                        }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
                    }
                }

                // Longest path first, so nested directories go before their parents and Target,
                // having the shortest path, goes last.
                foreach (var Item in DirsToDelete.OrderByDescending(o => o.AbsolutePath.FixUrlSlash(true).Length))
                {
                    Retry.Do(() => {
                        Item.Delete();
                    }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
                }

                TimeSpan Duration = DateTime.Now - StartTime;
                // The size sent on completion is always 0 for a delete.
                StatusUpdate?.Complete(Meta, "Release", "Delete", 
                    new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)), 
                    new JProperty("size", 0), 
                    new JProperty("elapsedTime", Duration.TotalSeconds));
            }
            catch (Exception Ex)
            {
                StatusUpdate?.Error(Meta, "Release", "Delete", Ex, 
                    new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true))
                    );

                throw;
            }
        }

        /// <summary>
        /// Returns the indexes of pieces whose digest differs from the metafile. An empty list
        /// comes back both when all pieces match and when the metafile lists no files.
        /// </summary>
        public static List<int> Check(AsyncWorker Worker, Uri MetaFileUri, int ConcurrentPieces, ReleaseType Type, Uri Source)
        {
            var Meta = LoadMetaFile(MetaFileUri);
            List<int> FailedPieces = new List<int>();

            if (Meta.Files.Count == 0)
                return FailedPieces;

            var Release = new ReleaseEnum();

            Release.OnProgress = (double Progress) => {
                Worker.ReportProgress(Progress, "Checking");
            };

            Release.OnPieceThread = (int Index, byte[] Buffer, int BufferUsed) =>
            {
                byte[] Digest = null;

                if (Meta.Pieces.HashPadding ?? true)
                {
                    // The digest covers the inflated bytes, and Deflate is then called on the same
                    // buffer before it is handed back.
                    int BytesUsed = Piece.Inflate(Meta, Index, Buffer, BufferUsed);
                    Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BytesUsed);
                    Piece.Deflate(Meta, Index, Buffer, BytesUsed);
                }
                else
                {
                    Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BufferUsed);
                }

                // A null entry in Digests makes SequenceEqual throw rather than count the piece as
                // failed.
                if (!Digest.SequenceEqual(Meta.Pieces.Digests[Index]))
                    lock (FailedPieces)
                    {
                        FailedPieces.Add(Index);
                    }
            };

            using (var RS = new ReleaseStream(Meta, Source, Type))
            {
                Release.PieceParallel(Worker, RS, new PieceScan(Meta), ConcurrentPieces);
                RS.Close();
            }
            return FailedPieces;
        }

        /// <summary>
        /// Writes a copy of Meta with locations stripped and its info hash regenerated, so the
        /// caller's Meta keeps its locations. When certificates are given, the JSON is re-parsed
        /// and replaced by its signed form. Returns the byte count that was saved.
        /// </summary>
        private static long DeployMetaFile(AsyncWorker Worker, X509Certificate2Collection Certificates, MetaFile Meta, Uri Target)
        {
            var ScrubbedMeta = new MetaFile(Meta);
            ScrubbedMeta.StripLocations();
            ScrubbedMeta.GenerateInfoHash();

            byte[] Data = null;
            using (var Str = new MemoryStream())
            {
                using (var TR = new StreamWriter(Str))
                {
                    JsonFile.Save(ScrubbedMeta, TR, true);
                    TR.Close();
                }
                Data = Str.ToArray();
            }

            if (Certificates != null)
            {
                Data = JObject.Parse(Encoding.UTF8.GetString(Data, 0, Data.Length)).Sign(Certificates);
            }

            using (var Str = new MemoryStream(Data))
            {
                Target.Save(Str);
            }
            return Data.Length;
        }


        /// <summary>
        /// Copies a release from Source to Target after checking every piece against the metafile's
        /// digests; any mismatch throws InvalidDataException. File targets rebuild whole files in
        /// piece order; piece targets store each piece by digest and then write metafile.json.
        /// Start is posted before the try, so a Start failure gets no Error event.
        /// </summary>
        public static void Create(AsyncWorker Worker, X509Certificate2Collection Certificates, Uri MetaFileUri, int ConcurrentPieces, ReleaseType SourceType, Uri Source, ReleaseType TargetType, Uri Target)
        {
            DateTime StartTime = DateTime.Now;
            long BytesCopied = 0;

            var Meta = LoadMetaFile(MetaFileUri);
            var TargetStatus = Status.Create(Target);
            
            TargetStatus?.Start(Meta, "Release", "Create", new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)));

            try
            {
                var Release = new ReleaseEnum();
                // Every progress tick also posts a status update, with retries, when the target
                // has a reporter.
                Release.OnProgress = (double Progress) =>
                {
                    Worker.ReportProgress(Progress, "Creating");
                    TargetStatus?.Progress(Meta, "Release", "Create", Progress, new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)));
                };

                // File targets use OnPiece with PieceLinear, since the rebuilt files must receive
                // their ranges in order.
                if (TargetType == ReleaseType.File)
                {
                    DiskBackedMemoryStream CurrentStream = null;
                    Uri CurrentFileUri = null;

                    Release.OnPiece = (int Index, byte[] Buffer, int BufferUsed) =>
                    {
                        int BytesUsed = 0;
                        byte[] Digest = null;

                        // The two branches hash different bytes, but both end with Buffer inflated
                        // and BytesUsed set, ready for the file writes.
                        if (Meta.Pieces.HashPadding ?? true)
                        {
                            BytesUsed = Piece.Inflate(Meta, Index, Buffer, BufferUsed);
                            Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BytesUsed);
                        }
                        else
                        {
                            Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BufferUsed);
                            BytesUsed = Piece.Inflate(Meta, Index, Buffer, BufferUsed);
                        }

                        if (!Digest.SequenceEqual(Meta.Pieces.Digests[Index]))
                            throw new InvalidDataException($"Index ({Index}) hash doesn't match");

                        // IndexFileRanges returns, for each range, a start offset in the whole
                        // release (Item1), a length (Item2) and a file (Item3). For example, with
                        // PieceLength 1,048,576 and Index 2, PieceOffset is 2,097,152, so a range
                        // starting at 2,100,000 is read from buffer offset 2,848.
                        long PieceOffset = (long)Index * (long)Meta.PieceLength;
                        foreach (var Item in Meta.IndexFileRanges(Index))
                        {
                            int BufferOffset = (int)(Item.Item1 - PieceOffset);
                            int BufferLength = Item.Item2;
                            Uri FileUri = ChildUri(Target, Item.Item3.Name);

                            // Only one file stream is open at a time. When the range moves to a
                            // different file, ignoring case, the previous stream is rewound, saved
                            // to its URI and disposed, and a fresh one is started.
                            if (CurrentFileUri == null || !FileUri.AbsoluteUri.Equals(CurrentFileUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                            {
                                if (CurrentStream != null)
                                {
                                    CurrentStream.Flush();
                                    CurrentStream.Seek(0, SeekOrigin.Begin);
                                    CurrentFileUri.Save(CurrentStream);

                                    CurrentStream.Close();
                                    CurrentStream.Dispose();
                                }

                                CurrentFileUri = FileUri;
                                CurrentStream = new DiskBackedMemoryStream();
                            }

                            CurrentStream.Write(Buffer, BufferOffset, BufferLength);
                            BytesCopied += BufferLength;
                        }
                    };

                    using (var RS = new ReleaseStream(Meta, Source, SourceType))
                    {
                        Release.PieceLinear(Worker, RS, new PieceScan(Meta));

                        // The last file is never followed by a change of file, so it is saved here
                        // once enumeration ends.
                        if (CurrentStream != null)
                        {
                            CurrentStream.Flush();
                            CurrentStream.Seek(0, SeekOrigin.Begin);
                            CurrentFileUri.Save(CurrentStream);

                            CurrentStream.Close();
                            CurrentStream.Dispose();
                        }
                    }
                }
                else {

                    // Piece targets use OnPieceThread with PieceParallel, storing each verified
                    // piece independently.
                    Release.OnPieceThread = (int Index, byte[] Buffer, int BufferUsed) =>
                    {
                        byte[] Digest = null;
                        if (Meta.Pieces.HashPadding ?? true)
                        {
                            int BytesUsed = Piece.Inflate(Meta, Index, Buffer, BufferUsed);
                            Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BytesUsed);
                            // Deflate runs before the save below, so the saved BufferUsed bytes
                            // come from the buffer after Deflate, not from the inflated bytes that
                            // were hashed.
                            Piece.Deflate(Meta, Index, Buffer, BytesUsed);
                        }
                        else
                        {
                            Digest = HashAlgorithm.Create(Meta.PieceHashAlgorithm).ComputeHash(Buffer, 0, BufferUsed);
                        }

                        if (!Digest.SequenceEqual(Meta.Pieces.Digests[Index]))
                            throw new InvalidDataException($"Index ({Index}) hash doesn't match");

                        string HexIndex = Meta.Pieces.Digests[Index].ToHexString();
                        Uri PieceDest = new Uri($"{Target.AbsoluteUri.FixUrlSlash(true)}{Meta.InfoHash.ToHexString()}/{HexIndex}.solidpiece");
                        Retry.Do(() => {
                            // A piece file that already exists is not written again, so pieces
                            // with the same digest are stored once and an interrupted run can be
                            // repeated.
                            if (!PieceDest.Exists())
                            {
                                PieceDest.Save(new LimitedStream(new MemoryStream(Buffer, false), BufferUsed));
                                BytesCopied += BufferUsed;
                            }
                        }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
                    };

                    using (var RS = new ReleaseStream(Meta, Source, SourceType))
                    {
                        Release.PieceParallel(Worker, RS, new PieceScan(Meta), ConcurrentPieces);
                        RS.Close();
                    }

                    // The metafile is deployed only after all pieces and only if missing, and its
                    // byte count is added to the size reported on completion.
                    Uri MetaFileDest = new Uri($"{Target.AbsoluteUri.FixUrlSlash(true)}{Meta.InfoHash.ToHexString()}/metafile.json");
                    Retry.Do(() => {
                        if (!MetaFileDest.Exists())
                        {
                            BytesCopied += DeployMetaFile(Worker, Certificates, Meta, MetaFileDest);
                        }
                    }, TimeSpan.FromSeconds(RetryDelay), RetryCount);
                }

                TimeSpan Duration = DateTime.Now - StartTime;
                TargetStatus?.Complete(Meta, "Release", "Create",
                    new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)),
                    new JProperty("size", BytesCopied),
                    new JProperty("elapsedTime", Duration.TotalSeconds));
            }
            catch (Exception Ex)
            {
                // The error event is posted and the original exception is then rethrown unchanged.
                TargetStatus?.Error(Meta, "Release", "Create", Ex,
                    new JProperty("path", Target.AbsoluteUri.FixUrlSlash(true)));

                throw;
            }
        }
    }
}
