/*
 * Describes a set of files laid end to end in one byte stream, optionally with padding ranges
 * between them, and cut into fixed-length pieces that each carry a digest. After loading or
 * building by hand, Build must run. GeneratePadding gives each file its unpadded and padded
 * offsets, GeneratePadPartitions files every pad range under the piece where it starts, and
 * GenerateIndexPadLengthCache sums the padding inside each piece into Pieces.PadLength. The offset
 * queries and BuildStorageRequests read these caches, so they fail before Build. Padding comes
 * from the top-level pad list when present, otherwise from each file's Padding count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Json;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Solid.Repository
{
    public class MetaFile {
        /// <summary>
        /// The negative Order puts id ahead of the properties that have no explicit Order in the
        /// JSON output.
        /// </summary>
        [JsonProperty("id", Order = -2)]
        public String Id { get; set; }

        /// <summary>
        /// GeneratePadding assigns offsets in list order, so this order defines where each file
        /// sits in the stream.
        /// </summary>
        [JsonProperty("files")]
        public List<FileContainer> Files = new List<FileContainer>();

        [JsonProperty("masks")]
        public Dictionary<String, BitArray> Masks = new Dictionary<String, BitArray>();

        [JsonProperty("pieces")]
        public PiecesContainer Pieces = new PiecesContainer();

        /// <summary>
        /// Holds explicit pad ranges in padded-stream coordinates; when null, padding comes from
        /// each file's Padding value instead.
        /// </summary>
        [JsonProperty("pad", NullValueHandling = NullValueHandling.Ignore)]
        private List<PadRange> padding;

        [JsonIgnore]
        public bool HasPadding => padding != null;

        /// <summary>
        /// Maps a piece-aligned offset to the pad ranges that start in that piece; it is built once
        /// and not refreshed by later Build calls.
        /// </summary>
        [JsonIgnore]
        private Dictionary<long, List<PadRange>> paddingPartitions;

        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description;

        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public string Version;

        [JsonProperty("scanTime", NullValueHandling = NullValueHandling.Ignore)]
        public long? ScanTime;

        /// <summary>
        /// Fills the piece settings from Config; when deserializing, values present in the JSON
        /// replace them afterwards.
        /// </summary>
        public MetaFile() {
            PieceHashAlgorithm = Config.PieceHashAlgorithm;
            PieceLength = Config.PieceLength;
        }

        /// <summary>
        /// Deep-copies files, pad ranges and digests, but not Id or the computed file offsets and
        /// pad caches, so the copy needs Build before offset queries.
        /// </summary>
        public MetaFile(MetaFile meta) {
            Pieces.PieceLength = meta.Pieces.PieceLength;
            Pieces.HashPadding = meta.Pieces.HashPadding;

            Description = meta.Description;
            Version = meta.Version;
            ScanTime = meta.ScanTime;

            // This constructor does not chain to the parameterless one, so the algorithm stays
            // null when the source has none.
            if (meta.Pieces.PieceHashAlgorithm != null) {
                Pieces.PieceHashAlgorithm = meta.Pieces.PieceHashAlgorithm;
            }

            foreach (FileContainer file in meta.Files) {
                Files.Add(new FileContainer(file.Name, file.Length, file.Padding, file.ModifiedTime, file.Attributes, file.Link));
            }

            if (meta.padding != null) {
                padding = new List<PadRange>();
                foreach (PadRange pad in meta.padding) {
                    padding.Add(new PadRange(pad.Offset, pad.Length));
                }
            }

            // The BitArray instances are shared with the source, so flipping a bit in one MetaFile
            // changes the other.
            foreach (KeyValuePair<string, BitArray> pair in meta.Masks) {
                Masks.Add(pair.Key, pair.Value);
            }

            foreach (byte[] digest in meta.Pieces.Digests) {
                byte[] buffer = new byte[digest.Length];
                Array.Copy(digest, buffer, digest.Length);
                Pieces.Digests.Add(buffer);
            }
        }

        /// <summary>
        /// Json.NET calls this by naming convention and omits "masks" when the dictionary is empty.
        /// </summary>
        public bool ShouldSerializeMasks() {
            return Masks.Count > 0;
        }

        /// <summary>
        /// False drops the explicit list and sets every file's padding to 0; true starts an empty
        /// list for AddPaddingRange to fill.
        /// </summary>
        public void InitPadding(bool usePadding) {
            if (!usePadding) {
                ZeroFilePadding();
            } else {
                padding = new List<PadRange>();
            }
        }

        /// <summary>
        /// Does nothing unless a pad list already exists; ranges are appended unsorted and
        /// GeneratePadding sorts them later.
        /// </summary>
        public void AddPaddingRange(List<PadRange> padList) {
            if (padding is not null) padding.AddRange(padList);
        }

        private void GeneratePadPartitions() {
            if (paddingPartitions == null) {
                paddingPartitions = new Dictionary<long, List<PadRange>>();
                if (padding != null) {
                    padding.ForEach(
                        delegate (PadRange pad) {
                            // Rounds the start down to its piece: with PieceLength 4194304, a pad
                            // at 5000000 is filed under key 4194304.
                            long offset = pad.Offset - (pad.Offset % PieceLength);
                            paddingPartitions.GetOrCreate<long, List<PadRange>>(offset).Add(pad);
                        }
                    );
                } else {
                    Files.ForEach(
                        delegate (FileContainer file) {
                            if ((file.Padding ?? 0) > 0) {
                                // Per-file padding sits right after the file's data: PaddedOffset
                                // 0, Length 1000, Padding 3000 yields PadRange(1000, 3000) under
                                // key 0.
                                long filePadEndOffset = file.PaddedOffset + file.Length;
                                long offset = filePadEndOffset - filePadEndOffset % PieceLength;
                                paddingPartitions.GetOrCreate<long, List<PadRange>>(offset).Add(new PadRange(file.PaddedOffset + file.Length, (int)(file.Padding ?? 0)));
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Relies on paddingPartitions already existing, so it must run after
        /// GeneratePadPartitions; it stores each piece's total pad bytes by index.
        /// </summary>
        private void GenerateIndexPadLengthCache() {
            Pieces.PadLength = new int[Pieces.Digests.Count];
            for (int pieceIndex = 0, uBound = Pieces.Digests.Count; pieceIndex < uBound; pieceIndex++) {
                List<PadRange> ranges = IndexPadRanges(pieceIndex);
                int indexPadLength = 0;

                foreach (PadRange pad in ranges) {
                    indexPadLength += pad.Length;
                }

                Pieces.PadLength[pieceIndex] = indexPadLength;
            }
        }

        /// <summary>
        /// Visits each piece-aligned key from the piece holding startOffset up to endOffset and
        /// clips every stored range to the inclusive window. For a window of 100..199, a range at
        /// 150 with length 100 (150..249) comes back as PadRange(150, 50).
        /// </summary>
        public List<PadRange> PadRanges(long startOffset, long endOffset) {
            List<PadRange> padRange = new List<PadRange>();

            for (long i = startOffset - (startOffset % PieceLength); i <= endOffset; i += PieceLength) {
                if (paddingPartitions.TryGetValue(i, out List<PadRange> ranges)) {
                    foreach (PadRange range in ranges) {
                        long rangeStart = range.Offset > startOffset ? range.Offset : startOffset;
                        long rangeEnd = (range.Offset + (long)range.Length - 1) < endOffset ? range.Offset + (long)range.Length - 1 : endOffset;
                        if (rangeStart <= rangeEnd) {
                            padRange.Add(new PadRange(rangeStart, Convert.ToInt32(rangeEnd - rangeStart) + 1));
                        }
                    }
                }
            }

            return padRange;
        }

        /// <summary>
        /// The window is inclusive, so a pad byte at offset itself is also subtracted. With a pad
        /// at 1000 of length 3000, offset 5000 maps to 2000.
        /// </summary>
        public long PaddedToUnpadded(long offset) {
            List<PadRange> padRanges = PadRanges(0, offset);
            long unpadded = offset;
            foreach (PadRange pad in padRanges) {
                unpadded -= pad.Length;
            }
            return unpadded;
        }

        /// <summary>
        /// Walks cumulative file lengths; zero-length files never match because their range is
        /// empty, and an offset past the last byte throws.
        /// </summary>
        public int FileIndexByUnpaddedOffset(long offset, out long fileOffset) {
            int fileIndex = 0;
            long fileStartOffset = 0;

            foreach (FileContainer fc in Files) {
                if (offset >= fileStartOffset && offset < (fileStartOffset + fc.Length)) {
                    // UnpaddedOffset equals fileStartOffset once GeneratePadding has run.
                    fileOffset = offset - fc.UnpaddedOffset;
                    return fileIndex;
                }

                fileStartOffset += fc.Length;
                fileIndex++;
            }

            throw new ArgumentOutOfRangeException("Unable to find file by unpadded offset (" + offset + ")");
        }


        /// <summary>
        /// Returns the first index whose digest matches and, when a mask is given, for which
        /// mask.GetAt(i) is true; it throws if there is none.
        /// </summary>
        public int FirstIndexByDigest(byte[] digest, BitField mask = null) {
            for (int i = 0, j = Pieces.Digests.Count; i < j; ++i) {
                if (digest.SequenceEqual(Pieces.Digests[i])) {
                    if (mask == null || mask.GetAt(i)) {
                        return i;
                    }
                }
            }

            throw new ArgumentOutOfRangeException("Unable to find digest in metafile (" + digest.ToHexString() + ")");
        }

        /// <summary>
        /// Lets a caller resume a scan: passing back a returned index and start offset skips the
        /// earlier pieces. Both arguments must describe the same piece start, and an offset below
        /// startUnpaddedOffset throws. With PieceLength 4194304 and 3000 pad bytes in piece 0,
        /// offset 4191304 returns (1, 4191304).
        /// </summary>
        public Tuple<int, long> PieceIndexByUnpaddedOffsetRolling(long offset, int startIndex = 0, long startUnpaddedOffset = 0) {
            long startOffset = startUnpaddedOffset;
            int pieceLength = PieceLength;
            for (int index = startIndex, uBound = Pieces.Digests.Count; index < uBound; index++) {
                // Each piece holds PieceLength bytes minus its cached padding in the unpadded
                // stream.
                int indexUnpaddedLength = pieceLength - IndexPadLength(index);
                if (offset >= startOffset && offset < (startOffset + indexUnpaddedLength)) {
                    return new Tuple<int, long>(index, startOffset);
                }
                startOffset += indexUnpaddedLength;
            }

            throw new ArgumentOutOfRangeException("Unable to find piece by offset (" + offset + ")");
        }

        /// <summary>
        /// Same scan as the rolling form, always starting from piece 0 and unpadded offset 0.
        /// </summary>
        public int PieceIndexByUnpaddedOffset(long offset) {
            long startOffset = 0;
            for (int index = 0; index < Pieces.Digests.Count; index++) {
                int indexUnpaddedLength = PieceLength - IndexPadLength(index);
                if (offset >= startOffset && offset < (startOffset + indexUnpaddedLength)) {
                    return index;
                }
                startOffset += indexUnpaddedLength;
            }

            throw new ArgumentOutOfRangeException("Unable to find piece by offset (" + offset + ")");
        }

        public List<PadRange> IndexPadRanges(int index) {
            // The long cast avoids int overflow: 600 × 4194304 = 2516582400 exceeds int.MaxValue.
            long startOffset = index * (long)PieceLength;
            long endOffset = startOffset + PieceLength - 1;
            return PadRanges(startOffset, endOffset);
        }

        public List<PadRange> FilePadRanges(FileContainer file) {
            if (file.Length == 0) { // Edge case of a 0 length file being the last file in the meta
                return new List<PadRange>();
            }
            long startOffset = file.PaddedOffset;
            // The window spans the file's data and the padding counted into its PaddedLength.
            long endOffset = startOffset + file.PaddedLength - 1;
            return PadRanges(startOffset, endOffset);
        }

        /// <summary>
        /// Splits one piece's padded window into data segments per file, skipping pad bytes, each
        /// as file, length and offset within the file. Example with PieceLength 4096: file A (1000
        /// bytes, 3096 padding) and file B (5000 bytes) at padded 4096. Piece 0 yields A(1000 at
        /// 0). Piece 1 has unpadded start 4096 - 3096 = 1000, which yields B(4096 at 0). Piece 2
        /// has unpadded start 5096, which yields B(904 at 4096).
        /// </summary>
        public List<StorageRequest> BuildStorageRequests(int index) {
            long pieceStartOffset = GetOffsetByIndex(index);
            long pieceEndOffset = pieceStartOffset + PieceLength - 1;
            long unpaddedOffset = PaddedToUnpadded(pieceStartOffset);

            List<StorageRequest> storageRequests = new List<StorageRequest>();
            foreach (FileContainer file in Files) {
                if (file.Length == 0) { // Edge case of a 0 length file being the last file in the meta
                    // An empty file is attached to the piece holding its padded offset. If that
                    // offset is at or past the end, as with a trailing file at 8192 when there are
                    // two 4096-byte pieces, it goes to the last piece.
                    int prologueIndex = GetIndexByOffset(file.PaddedOffset);
                    if (prologueIndex == index || (index == (Pieces.Digests.Count - 1) && prologueIndex >= Pieces.Digests.Count)) {
                        storageRequests.Add(new StorageRequest(file, 0, 0));
                    }
                    continue;
                }

                long fileStartOffset = file.PaddedOffset;
                long fileEndOffset = fileStartOffset + file.PaddedLength - 1;
                long startOffset = Math.Max(fileStartOffset, pieceStartOffset);
                long endOffset = Math.Min(fileEndOffset, pieceEndOffset);

                if (startOffset <= endOffset) {
                    // A file that begins inside this piece gets a negative difference, so it is
                    // clamped to read from file offset 0.
                    long fileOffset = Math.Max(unpaddedOffset - file.UnpaddedOffset, 0);

                    List<PadRange> padRanges = FilePadRanges(file);
                    foreach (PadRange pad in padRanges) {
                        // Once startOffset has passed endOffset, the piece's part of the file is
                        // used up and the remaining pads are ignored.
                        if (startOffset <= endOffset) {
                            long padStart = Math.Max(pad.Offset, startOffset);
                            long padEnd = Math.Min(pad.Offset + pad.Length - 1, endOffset);
                            if (padStart <= padEnd) {
                                // These are the data bytes between the current position and the
                                // start of this pad.
                                int length = Convert.ToInt32(padStart - startOffset);
                                if (length > 0) {
                                    storageRequests.Add(new StorageRequest(file, length, fileOffset));
                                    fileOffset += length;
                                }
                                // Jumps past the pad, clipped to the window, without advancing
                                // fileOffset because pad bytes are not stored in the file.
                                startOffset = padEnd + 1;
                            }
                        }
                    }

                    // Emits the data tail after the last pad that overlaps the window.
                    if (startOffset <= endOffset) {
                        storageRequests.Add(new StorageRequest(file, Convert.ToInt32(endOffset - startOffset) + 1, fileOffset));
                    }
                }
            }
            return storageRequests;
        }

        /// <summary>
        /// An offset and length in the padded stream, serialized as "offset" and "size".
        /// </summary>
        public class PadRange {
            [JsonProperty("offset", Order = 1)]
            public long Offset { get; set; }

            [JsonProperty("size", Order = 2)]
            public int Length { get; set; }

            public PadRange(long offset, int length) {
                Offset = offset;
                Length = length;
            }

            public PadRange() { }
        }

        public class StorageRequest {
            public StorageRequest(FileContainer file, int length, long fileOffset) {
                this.File = file;
                this.FileOffset = fileOffset;
                this.Length = length;
            }

            public FileContainer File { get; private set; }
            public long FileOffset { get; private set; }
            public int Length { get; set; }

            /// <summary>
            /// Matches on file name, length and file offset rather than on the FileContainer
            /// instance, so requests built from different MetaFile objects can compare equal.
            /// </summary>
            public static bool Compare(StorageRequest left, StorageRequest right) {
                if (String.Compare(left.File.Name, right.File.Name) == 0 && left.Length == right.Length && left.FileOffset == right.FileOffset) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Uses the first file with the same name in the other MetaFile. It repoints File there
            /// only if the request's last byte fits that file, so FileOffset 4096 with Length 904
            /// needs a file of at least 5000 bytes. Otherwise it returns false.
            /// </summary>
            public bool Rebase(MetaFile meta) {
                foreach (FileContainer file in meta.Files) {
                    if (String.Compare(file.Name, File.Name) == 0) {
                        if ((FileOffset + Length - 1) < file.Length) {
                            File = file;
                            return true;
                        }
                        return false;
                    }
                }
                return false;
            }

            /// <summary>
            /// Applies the same name and bounds test as Rebase but leaves File unchanged.
            /// </summary>
            public bool Exists(MetaFile meta) {
                foreach (FileContainer file in meta.Files) {
                    if (String.Compare(file.Name, File.Name) == 0) {
                        if ((FileOffset + Length - 1) < file.Length) {
                            return true;
                        }
                        break;
                    }
                }
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int IndexPadLength(int index) {
            // PadLength is null until Build runs, and indexes at or past the digest count are out
            // of range.
            return Pieces.PadLength[index];
        }

        /// <summary>
        /// Gathers the fields that feed GenerateId; the explicit Order values fix the property
        /// order in its JSON. Id, masks, description, version and scanTime are left out.
        /// </summary>
        private class IdContainer {
            [JsonProperty("files", Order = 1)]
            public List<FileContainer> Files = new List<FileContainer>();

            [JsonProperty("pad", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
            public List<PadRange> Padding;

            [JsonProperty("pieces", Order = 3)]
            public PiecesContainer Pieces;
        }

        public class PiecesContainer {
            /// <summary>
            /// IgnoreAndPopulate omits a value equal to the default when writing and fills the
            /// default in when it is missing on read. A file without "algorithm" therefore loads as
            /// "sha1", whatever Config says.
            /// </summary>
            [JsonProperty("algorithm", Order = 1, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue("sha1")]
            public string PieceHashAlgorithm { get; set; }

            [JsonProperty("digests", Order = 2)]
            public List<byte[]> Digests = new List<byte[]>();

            [JsonProperty("hashPadding", Order = 3, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(true)]
            public bool HashPadding { get; set; }

            /// <summary>
            /// The default is 4194304 bytes, that is 4 × 1024 × 1024.
            /// </summary>
            [JsonProperty("size", Order = 4, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate), DefaultValue(4194304)]
            public int PieceLength { get; set; }

            /// <summary>
            /// Per-piece pad byte counts filled by GenerateIndexPadLengthCache and never
            /// serialized.
            /// </summary>
            [JsonIgnore]
            public int[] PadLength;
        }

        public static class Config {
            /// <summary>
            /// These values are read from AppConfig once, when the type is first used, with the
            /// given fallbacks.
            /// </summary>
            public static readonly int PieceLength = Convert.ToInt32(AppConfig.GetString("metafile.pieceLength", "4mb").ToByteSize());
            public static readonly string PieceHashAlgorithm = AppConfig.GetString("metafile.pieceAlgorithm", "sha256");
            public static readonly string IdAlgorithm = AppConfig.GetString("metafile.idAlgorithm", "sha256");
            public static readonly bool HashPadding = AppConfig.GetBool("metafile.hashPadding", true);
        }

        public class FileContainer {
            public FileContainer() { }

            public FileContainer(
                string name,
                long length,
                int? padding,
                long? modifiedTime,
                AttributeFlag? attributes,
                string link
            ) {
                this.Name          = name;
                this.Padding       = padding;
                this.Length        = length;
                this.ModifiedTime  = modifiedTime;
                this.Attributes    = attributes;
                this.Link          = link;
            }

            /// <summary>
            /// The three offset properties are computed by GeneratePadding, are not serialized, and
            /// stay zero until Build.
            /// </summary>
            [JsonIgnore]
            public long UnpaddedOffset { get; set; }

            [JsonIgnore]
            public long PaddedOffset { get; set; }

            [JsonIgnore]
            public long PaddedLength { get; set; }

            [JsonProperty("attr", Order = 1, NullValueHandling = NullValueHandling.Ignore)]
            public AttributeFlag? Attributes { get; set; }

            [JsonProperty("link", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
            public string Link { get; set; }

            [JsonProperty("mtime", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
            public long? ModifiedTime { get; set; }

            [JsonProperty("name", Order = 4)]
            public string Name { get; set; }

            /// <summary>
            /// Number of pad bytes right after this file's data, used only when the MetaFile has no
            /// explicit pad list.
            /// </summary>
            [JsonProperty("pad", Order = 5, NullValueHandling = NullValueHandling.Ignore)]
            public int? Padding { get; set; }

            [JsonProperty("size", Order = 6)]
            public long Length { get; set; }
        }

        /// <summary>
        /// Totals the unpadded file lengths, so padding is not counted.
        /// </summary>
        [JsonIgnore]
        public long ReleaseSize {
            get {
                long length = 0;
                Files.ForEach(delegate(FileContainer file) {
                    length += file.Length;
                });
                return length;
            }
        }

        /// <summary>
        /// Gives a case-insensitive name-match predicate for use with List methods such as Find.
        /// </summary>
        public static Predicate<MetaFile.FileContainer> ByRelativePath(string path) {
            return (MetaFile.FileContainer file) => { return String.Compare(file.Name, path, true) == 0; };
        }

        /// <summary>
        /// Looks the property up by name with reflection on each file. A string value is matched
        /// against the mask as is, and a Uri by its LocalPath, with the case-insensitive flag set.
        /// </summary>
        public List<MetaFile.FileContainer> FilesFind(string property, string mask) {
            List<MetaFile.FileContainer> results = new List<MetaFile.FileContainer>();
            foreach (MetaFile.FileContainer file in Files) {
                Object obj = file.GetType().GetProperty(property).GetValue(file, null);
                String nameProperty = null;
                if (obj is String) {
                    nameProperty = obj as String;
                } else if (obj is Uri) {
                    nameProperty = (obj as Uri).LocalPath;
                }
                if (nameProperty.CompareWildcards(mask, true)) {
                    results.Add(file);
                }
            }
            return results;
        }

        public long GetOffsetByIndex(int index) {
            return (long)index * PieceLength;
        }

        public int GetIndexByOffset(long offset) {
            // A non-positive PieceLength returns 0 instead of dividing by zero, and
            // Convert.ToInt32 throws when the quotient does not fit in an int.
            if (PieceLength > 0) return Convert.ToInt32(offset / PieceLength);
            return 0;
        }

        /// <summary>
        /// Null per-file padding is left out of the JSON, unlike ZeroFilePadding, which writes 0;
        /// neither method recomputes offsets or caches.
        /// </summary>
        public void StripPadding() {
            padding = null;
            Files.ForEach(
                delegate(MetaFile.FileContainer file) {
                    file.Padding = null;
                }
            );
        }

        public void ZeroFilePadding() {
            padding = null;
            Files.ForEach(
                delegate(MetaFile.FileContainer file) {
                    file.Padding = 0;
                }
            );
        }

        /// <summary>
        /// Sets each file's place in both coordinate spaces, with unpadded offsets summing Length
        /// and padded offsets summing PaddedLength.
        /// </summary>
        public void GeneratePadding() {
            long unpaddedOffset = 0, paddedOffset = 0;

            if (padding != null) {
                // Sorting matters because PaddedLength grows inside the loop below, so
                // back-to-back pad ranges after a file's data are taken in one pass.
                padding = padding.OrderBy((pad) => pad.Offset).ToList();
                foreach (FileContainer file in Files) {
                    file.UnpaddedOffset = unpaddedOffset;
                    file.PaddedOffset = paddedOffset;
                    file.PaddedLength = file.Length;
                    if (file.Length > 0) {
                        foreach (MetaFile.PadRange pad in padding) {
                            // The upper bound is one past the last padded byte, so a pad that
                            // starts right after the data counts. A file at 0 of length 1000 with
                            // a pad at 1000 of length 3096 compares 1000 <= 1000 and becomes 4096
                            // long.
                            if (Math.Max(file.PaddedOffset, pad.Offset) <= Math.Min(file.PaddedOffset + file.PaddedLength, pad.Offset + pad.Length - 1)) {
                                file.PaddedLength += pad.Length;
                            }
                        }
                    }
                    paddedOffset += file.PaddedLength;
                    unpaddedOffset += file.Length;
                }
            } else {
                foreach (FileContainer file in Files) {
                    file.UnpaddedOffset = unpaddedOffset;
                    file.PaddedOffset = paddedOffset;
                    // Without an explicit list, padding is simply the file's own Padding count, or
                    // zero when that is null.
                    file.PaddedLength = file.Length + (file.Padding ?? 0);
                    paddedOffset += file.PaddedLength;
                    unpaddedOffset += file.Length;
                }
            }
        }

        public string GenerateId() {
            IdContainer idData = new IdContainer() {
                Padding = padding,
                Pieces  = Pieces,
                Files   = Files,
            };
            // Hashes the UTF-8 JSON with Config.IdAlgorithm and hex-encodes it, so any change to
            // the serialized fields, their names or their order changes every id.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(idData)).ToHash(Config.IdAlgorithm).ToHexString();
        }

        /// <summary>
        /// The order is required: partitions built from per-file padding use PaddedOffset, and the
        /// pad-length cache reads the partitions.
        /// </summary>
        public void Build() {
            GeneratePadding();
            GeneratePadPartitions();
            GenerateIndexPadLengthCache();
        }

        public static MetaFile Load(Stream stream, int[] retryDelay) {
            MetaFile meta = null;

            // The load runs inside Retry.Do with the given delays, and Build runs once afterwards
            // on the result.
            Retry.Do(() => meta = JsonSerializerEx.Load<MetaFile>(stream), retryDelay);
            meta.Build();
            return meta;
        }

        public static MetaFile Load(Uri metaFileUri, int[] retryDelay) {
            MetaFile meta = null;

            Retry.Do(() => meta = JsonSerializerEx.Load<MetaFile>(metaFileUri), retryDelay);
            meta.Build();
            return meta;
        }

        [JsonIgnore]
        public int PieceLength {
            // The piece length is stored in Pieces, so it is serialized inside "pieces" as "size"
            // rather than at the top level.
            get { return Pieces.PieceLength; }
            set { Pieces.PieceLength = value; }
        }

        [JsonIgnore]
        public string PieceHashAlgorithm {
            get { return Pieces.PieceHashAlgorithm; }
            set { Pieces.PieceHashAlgorithm = value; }
        }
    }
}
