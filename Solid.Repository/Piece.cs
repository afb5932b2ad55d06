/*
 * Holds one piece of a release in a reusable byte buffer and moves it between plain and stored
 * forms. The stored form stacks up to three layers: padding on the inside, gzip around that and
 * AES-256 outside. ApplyFlags peels off and rebuilds layers in that order, and every public
 * operation (Digest, Save, Index, ToReadableStream) routes through it first. The Load overloads
 * fill the buffer from a release stream, from storage requests or from the shared cache, and Save
 * writes the result with a small header that records the flags. Static helpers build piece
 * locations and split work over pieces for parallel workers.
 */
using Solid.Common;
using Solid.Common.Expression;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;
using Solid.Common.Uris;
using Solid.VCDiff;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Encoder = Solid.VCDiff.Encoder;

namespace Solid.Repository
{
    /// <summary>
    /// Owns a fixed buffer sized from the metafile plus DataPadding, and tracks the buffer's
    /// current layer flags in the private flags field, so the same bytes are read differently
    /// depending on which layers are applied.
    /// </summary>
    public class Piece : IDisposable
    {
        public static readonly string ChallengeAlgorithm = AppConfig.GetString("piece.challengeAlgorithm", "sha256");
        public static readonly string FooterAlgorithm = AppConfig.GetString("piece.footerAlgorithm", "sha256");
        /// <summary>
        /// Reads a 0–9 style level from configuration; the default 6 maps to Optimal through
        /// CompressionLevelFromInt.
        /// </summary>
        public static readonly CompressionLevel DataCompressionLevel = CompressionLevelFromInt(AppConfig.GetInt("piece.compressionLevel", 6));
        /// <summary>
        /// Leaves room past a full piece for the header, cipher padding, key block and footer that
        /// AESEncrypt writes in place over Data.
        /// </summary>
        public const int DataPadding = 8 * 1024;
        public delegate void forEachDelegate(int numPieces, int concurrentRequest, int updateInterval, Action timerAction, Action<int, int> processAction);
        public static readonly int RangeMinimum = AppConfig.GetInt("piece.rangeMinimum", 10);
        public static readonly string CacheDir = AppConfig.GetString("piece.cacheDir", "${{pathJoin(userHome(), '.snxd', 'cache')}}").ExpandExpression().FixSlash();
        public static readonly long CachePadding = AppConfig.GetString("piece.cachePadding", "4MB").ToByteSize();
        /// <summary>
        /// The default "0" yields a capacity of 0; Cache below subtracts CachePadding and clamps at
        /// zero, so with defaults the cache gets capacity 0.
        /// </summary>
        public static readonly long CacheCapacity = AppConfig.GetString("piece.cacheSize", "0").ToByteSize();
        public static readonly int SourceWindowMax = AppConfig.GetInt("piece.sourceWindowMax", 16 * 1024 * 1024);

        /// <summary>
        /// The bits describe which layers are currently applied to Data, and they are also the
        /// 16-bit word stored after the signature by Save.
        /// </summary>
        [Flags]
        public enum Flag : ushort
        {
            None = 0,
            Pad = 1,
            GZip = 2,
            VCDiff = 4,
            AES256 = 8,
            Cleaning = 0x4000,
            Cleaned = 0x8000
        }

        /// <summary>
        /// Four-byte marker that Save writes ahead of the flags word and Load(StorageSettings, int)
        /// looks for to decide whether a header must be stripped.
        /// </summary>
        private static readonly byte[] signatureV1 = { 0x6e, 0x2b, 0x3b, 0x61 };
        public static readonly PieceCache Cache = new(CacheDir, Math.Max(CacheCapacity - CachePadding, 0));

        private Flag flags;
        private MetaFile meta;
        private IndexScan? indexScanner;
        private Encoder? vcdiffEncoder;

        public byte[] Data { get; internal set; }

        public int DataUsed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal set;
        }

        public string? Password { get; set; }

        /// <summary>
        /// Written to the saved header only when the VCDiff flag is set; carried along by Copy and
        /// LoadRaw and reset to 0 by ResetData.
        /// </summary>
        public int SourceIndexStart;
        public int SourceCount;

        public Piece(MetaFile meta)
        {
            this.meta = meta;
            // Capacity is fixed here; every later write into Data, including decompression and
            // decryption results, must fit within PieceLength + DataPadding bytes.
            Data = new byte[meta.PieceLength + DataPadding];
        }

        public static string StringFromFlag(Flag flags)
        {
            return flags.ToNameString();
        }

        public static Flag FlagFromString(string str)
        {
            return str.FromNameString<Flag>(true);
        }

        /// <summary>
        /// Maps a numeric level onto the three framework levels: 0 or below is NoCompression, 1 to
        /// 4 is Fastest, and 5 or above is Optimal.
        /// </summary>
        public static CompressionLevel CompressionLevelFromInt(int level)
        {
            if (level <= 0)
            {
                return CompressionLevel.NoCompression;
            }
            if (level < 5)
            {
                return CompressionLevel.Fastest;
            }
            return CompressionLevel.Optimal;
        }

        /// <summary>
        /// Expands the format expression with a target object exposing id, infoHash (both the
        /// metafile id), index and the lower-case-or-as-returned hex digest of the piece, then
        /// joins it under the root.
        /// </summary>
        public static Uri GetLocation(Uri rootLocation, MetaFile meta, int index, string format)
        {
            // An index past the digest list means the release has more pieces than the metafile
            // describes, so this fails before any lookup.
            if (index >= meta.Pieces!.Digests.Count)
            {
                throw new InvalidDataException("Release contains more data than expected");
            }
            var hexDigest = meta.Pieces!.Digests[index].ToHexString();
            var location = format.ExpandExpression(ExpressionFunctionFlags.None, new Dictionary<string, object?>()
            {
                { "target", new Dictionary<string, object?>() {
                    { "id", meta.Id },
                    { "infoHash", meta.Id },
                    { "index", index },
                    { "digest", hexDigest }
                } }
            });
            // Takes the first non-empty path segment after normalizing backslashes, so "/pieces/x"
            // and "pieces\\x" both yield "pieces".
            var locationStart = location.Replace('\\', '/').TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // When the expanded path already begins with "pieces", a trailing "pieces" segment on
            // the root is dropped so that joining does not produce ".../pieces/pieces/...".
            if (string.Equals(locationStart, "pieces", StringComparison.OrdinalIgnoreCase))
            {
                rootLocation = rootLocation.StripTrailingSegment("pieces");
            }
            return rootLocation.Join(location);
        }

        /// <summary>
        /// Needs at least the four marker bytes plus the two-byte flags word, so any buffer of
        /// fewer than 6 used bytes counts as unsigned.
        /// </summary>
        bool HasSignatureVersion1()
        {
            if (DataUsed < signatureV1.Length + sizeof(ushort))
            {
                return false;
            }
            for(int i = 0; i < signatureV1.Length; i++)
            {
                if (Data[i] != signatureV1[i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Copies only the used bytes into this piece's own buffer and shares the source's metafile
        /// reference; the scanner and encoder are not copied.
        /// </summary>
        public void Copy(Piece source)
        {
            meta = source.meta;
            flags = source.flags;
            Password = source.Password;
            SourceIndexStart = source.SourceIndexStart;
            SourceCount = source.SourceCount;
            Array.Copy(source.Data, Data, source.DataUsed);
            DataUsed = source.DataUsed;
        }

        /// <summary>
        /// Returns at once if already encrypted, so calling it twice does not wrap the data twice.
        /// </summary>
        private void AESEncrypt(int bits)
        {
            if (flags.HasFlag(Flag.AES256))
            {
                return;
            }
            if (string.IsNullOrEmpty(Password))
            {
                throw new NotSupportedException("AES encryption requires password");
            }

            var cryptoSalt = SharedKeyCrypto.GenerateSalt();
            // A random 32-byte value that is encrypted with the same password and stored next to
            // its hash; in this code it serves only as a password check during AESDecrypt.
            var cryptoKey = SharedKeyCrypto.GenerateSalt(32);
            var cryptoKeyHash = cryptoKey.ToHash(ChallengeAlgorithm);
            var iterations = SharedKeyCrypto.GenerateSaltIterations();

            using (var cryptoProtocol = SharedKeyCrypto.InitSymmetric(Aes.Create(), null, cryptoSalt, iterations, Password, bits))
            {
                // Encrypts from Data into a separate array before the header overwrites the start
                // of Data, so the plaintext is read in full before it is replaced.
                var encryptedData = SharedKeyCrypto.Transform(Data, 0, DataUsed, cryptoProtocol.CreateEncryptor);
                var encryptedKey = SharedKeyCrypto.Transform(cryptoKey, 0, cryptoKey.Length, cryptoProtocol.CreateEncryptor);

                // Layout written from offset 0: iterations, salt length and salt, IV length and
                // IV, key length and encrypted key, algorithm name length and name, key hash,
                // padding byte, data length, encrypted data, then footer. Two-byte fields are
                // big-endian, and the iteration count is stored in 16 bits.
                int offset = 0;

                BinaryPrimitives.WriteUInt16BigEndian(Data.AsSpan(offset, 2), (ushort)iterations);
                offset += 2;

                BinaryPrimitives.WriteUInt16BigEndian(Data.AsSpan(offset, 2), (ushort)cryptoSalt.Length);
                offset += 2;
                Buffer.BlockCopy(cryptoSalt, 0, Data, offset, cryptoSalt.Length);
                offset += cryptoSalt.Length;

                BinaryPrimitives.WriteUInt16BigEndian(Data.AsSpan(offset, 2), (ushort)cryptoProtocol.IV.Length);
                offset += 2;
                Buffer.BlockCopy(cryptoProtocol.IV, 0, Data, offset, cryptoProtocol.IV.Length);
                offset += cryptoProtocol.IV.Length;

                BinaryPrimitives.WriteUInt16BigEndian(Data.AsSpan(offset, 2), (ushort)encryptedKey.Length);
                offset += 2;
                Buffer.BlockCopy(encryptedKey, 0, Data, offset, encryptedKey.Length);
                offset += encryptedKey.Length;

                Data[offset] = (byte)ChallengeAlgorithm.Length;
                offset++;
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(ChallengeAlgorithm), 0, Data, offset, ChallengeAlgorithm.Length);
                offset += ChallengeAlgorithm.Length;

                Buffer.BlockCopy(cryptoKeyHash, 0, Data, offset, cryptoKeyHash.Length);
                offset += cryptoKeyHash.Length;

                // Records how many bytes the cipher added, e.g. 1000 plaintext bytes padded to
                // 1008 store 8; AESDecrypt subtracts it to restore the exact length.
                Data[offset] = (byte)(encryptedData.Length - DataUsed);
                offset++;
                BinaryPrimitives.WriteUInt32BigEndian(Data.AsSpan(offset, 4), (uint)encryptedData.Length);
                offset += 4;
                Buffer.BlockCopy(encryptedData, 0, Data, offset, encryptedData.Length);
                offset += encryptedData.Length;

                // The footer hash covers every byte written so far, header and ciphertext, and is
                // appended after the algorithm name so AESDecrypt can check integrity before
                // decrypting.
                var footerChecksum = Data.ToHash(FooterAlgorithm, 0, offset);
                Data[offset] = (byte)FooterAlgorithm.Length;
                offset++;
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(FooterAlgorithm), 0, Data, offset, FooterAlgorithm.Length);
                offset += FooterAlgorithm.Length;

                Buffer.BlockCopy(footerChecksum, 0, Data, offset, footerChecksum.Length);
                offset += footerChecksum.Length;

                DataUsed = offset;
            }
            flags |= Flag.AES256;
        }

        /// <summary>
        /// Parses the layout written by AESEncrypt field by field, checking each read against
        /// DataUsed so a short or corrupt buffer raises InvalidDataException instead of reading
        /// past the used bytes.
        /// </summary>
        private void AESDecrypt(int bits)
        {
            if (!flags.HasFlag(Flag.AES256))
            {
                return;
            }
            if (string.IsNullOrEmpty(Password))
            {
                throw new NotSupportedException("AES decryption requires password");
            }

            int offset = 0;

            CheckEncryptedRange(offset, 2);
            int iterations = BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(offset, 2));
            offset += 2;

            CheckEncryptedRange(offset, 2);
            int length = BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(offset, 2));
            offset += 2;
            CheckEncryptedRange(offset, length);
            var cryptoSalt = new byte[length];
            Buffer.BlockCopy(Data, offset, cryptoSalt, 0, length);
            offset += length;

            CheckEncryptedRange(offset, 2);
            length = BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(offset, 2));
            offset += 2;
            CheckEncryptedRange(offset, length);
            var cryptoIV = new byte[length];
            Buffer.BlockCopy(Data, offset, cryptoIV, 0, length);
            offset += length;

            CheckEncryptedRange(offset, 2);
            length = BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(offset, 2));
            offset += 2;
            CheckEncryptedRange(offset, length);
            var encryptedKey = new byte[length];
            Buffer.BlockCopy(Data, offset, encryptedKey, 0, length);
            offset += length;

            CheckEncryptedRange(offset, 1);
            int algLength = Data[offset];
            offset++;
            CheckEncryptedRange(offset, algLength);
            var algorithm = new byte[algLength];
            Buffer.BlockCopy(Data, offset, algorithm, 0, algLength);
            offset += algLength;
            // The hash algorithm is named inside the data, so the expected hash length comes from
            // the created algorithm's HashSize rather than from a stored length.
            using (var checkSum = SupportedAlgorithms.CreateHash(Encoding.UTF8.GetString(algorithm)))
            {
                if (checkSum == null)
                {
                    throw new InvalidDataException("Unsupported encryption key digest algorithm");
                }
                var checkHash = new byte[checkSum.HashSize / 8];
                CheckEncryptedRange(offset, checkHash.Length);
                Buffer.BlockCopy(Data, offset, checkHash, 0, checkHash.Length);
                offset += checkHash.Length;

                CheckEncryptedRange(offset, 5);
                int padding = Data[offset];
                offset++;
                int dataLength = BinaryPrimitives.ReadInt32BigEndian(Data.AsSpan(offset, 4));
                offset += 4;
                CheckEncryptedRange(offset, dataLength);
                var encryptedData = new byte[dataLength];
                Buffer.BlockCopy(Data, offset, encryptedData, 0, dataLength);
                offset += dataLength;

                // Marks where the footer starts; the footer hash is computed over bytes 0 up to
                // this point, matching what AESEncrypt hashed.
                int footerSize = offset;
                CheckEncryptedRange(offset, 1);
                algLength = Data[offset];
                offset++;
                CheckEncryptedRange(offset, algLength);
                var footerAlgorithm = new byte[algLength];
                Buffer.BlockCopy(Data, offset, footerAlgorithm, 0, algLength);
                offset += algLength;

                using (var footerSum = SupportedAlgorithms.CreateHash(Encoding.UTF8.GetString(footerAlgorithm)))
                {
                    if (footerSum == null)
                    {
                        throw new InvalidDataException("Unsupported encryption footer digest algorithm");
                    }
                    var footerHash = new byte[footerSum.HashSize / 8];
                    CheckEncryptedRange(offset, footerHash.Length);
                    Buffer.BlockCopy(Data, offset, footerHash, 0, footerHash.Length);
                    offset += footerHash.Length;

                    // Integrity is checked before any decryption, so a damaged buffer fails as
                    // InvalidDataException rather than as a password error.
                    footerSum.TransformFinalBlock(Data, 0, footerSize);
                    if (!footerHash.AsSpan().SequenceEqual(footerSum.Hash!.AsSpan()))
                    {
                        throw new InvalidDataException("Encryption footer digest failure");
                    }
                    using (var cryptoProtocol = SharedKeyCrypto.InitSymmetric(Aes.Create(), cryptoIV.ToArray(), cryptoSalt, iterations, Password, bits))
                    {
                        // Decrypting the stored key and comparing its hash separates a wrong
                        // password, reported as AuthenticationException, from corrupt data.
                        var decryptedKey = SharedKeyCrypto.Transform(encryptedKey, 0, encryptedKey.Length, cryptoProtocol.CreateDecryptor);
                        checkSum.TransformFinalBlock(decryptedKey, 0, decryptedKey.Length);
                        if (!checkHash.AsSpan().SequenceEqual(checkSum.Hash!.AsSpan()))
                        {
                            throw new AuthenticationException("Invalid password");
                        }
                    }
                    using (var cryptoProtocol = SharedKeyCrypto.InitSymmetric(Aes.Create(), cryptoIV, cryptoSalt, iterations, Password, bits))
                    {
                        var decryptedData = SharedKeyCrypto.Transform(encryptedData, 0, encryptedData.Length, cryptoProtocol.CreateDecryptor);
                        // Rejects a padding byte larger than the decrypted data and a result that
                        // would not fit in Data, before DataUsed changes.
                        if (padding > decryptedData.Length || decryptedData.Length - padding > Data.Length)
                        {
                            throw new InvalidDataException("Encrypted piece data has an invalid length");
                        }
                        DataUsed = decryptedData.Length - padding;
                        Buffer.BlockCopy(decryptedData, 0, Data, 0, DataUsed);
                    }
                }
            }
            flags &= ~Flag.AES256;
        }

        /// <summary>
        /// Checks length against DataUsed - offset rather than offset + length, so a huge length
        /// read from the data cannot overflow the sum and slip through.
        /// </summary>
        private void CheckEncryptedRange(int offset, int length)
        {
            if (length < 0 || offset < 0 || offset > DataUsed || length > DataUsed - offset)
            {
                throw new InvalidDataException("Encrypted piece data is truncated or malformed");
            }
        }

        /// <summary>
        /// Keeps the compressed form only when it is smaller: e.g. 1000 bytes compressing to 400
        /// become the new data with GZip set, while 1000 compressing to 1020 leave Data and flags
        /// untouched.
        /// </summary>
        private void GZipDeflate()
        {
            if (flags.HasFlag(Flag.GZip))
            {
                return;
            }
            using (var deflateStream = new MemoryStream(DataUsed + DataPadding))
            {
                using (var zipStream = new GZipStream(deflateStream, DataCompressionLevel))
                {
                    zipStream.Write(Data, 0, DataUsed);
                }
                // Compression writes to a separate stream and copies back only after the gzip
                // stream is closed, since closing flushes the final block.
                var rawData = deflateStream.ToArray();
                if (rawData.Length < DataUsed)
                {
                    Buffer.BlockCopy(rawData, 0, Data, 0, rawData.Length);
                    DataUsed = rawData.Length;
                    flags |= Flag.GZip;
                }
            }
        }

        /// <summary>
        /// Reads the compressed bytes from Data through a stream bounded to DataUsed, decompresses
        /// into a temporary stream, then copies back; the temporary copy is needed because source
        /// and destination are the same array.
        /// </summary>
        private void GZipInflate()
        {
            if (!flags.HasFlag(Flag.GZip))
            {
                return;
            }
            using (var dataStream = new MemoryStream(Data, false))
            using (var boundedStream = new LimitedStream(dataStream, DataUsed))
            using (var inflateStream = new MemoryStream(Data.Length))
            using (var zipStream = new GZipStream(boundedStream, CompressionMode.Decompress))
            {
                zipStream.CopyTo(inflateStream);
                DataUsed = Convert.ToInt32(inflateStream.Length);
                // If the inflated size exceeds Data.Length, the block copy throws and flags keep
                // GZip, so the piece is left in an inconsistent state only in that failure.
                Buffer.BlockCopy(inflateStream.ToArray(), 0, Data, 0, DataUsed);
            }
            flags &= ~Flag.GZip;
        }

        /// <summary>
        /// Removes the padding ranges from a padded piece. Each range offset is absolute, so
        /// subtracting the piece offset gives its position in the padded layout, and padLength
        /// shifts it left by the bytes already removed for earlier ranges in the list.
        /// </summary>
        private void PadDeflate(List<MetaFile.PadRange> padding, long offset)
        {
            if (!flags.HasFlag(Flag.Pad))
            {
                return;
            }

            int padLength = 0;
            foreach (var pad in padding)
            {
                int index = (int)(pad.Offset - offset);
                // Closes the gap by moving everything after the range down over it.
                Buffer.BlockCopy(Data, index - padLength + pad.Length, Data, index - padLength, DataUsed - (index - padLength) - pad.Length);
                padLength += pad.Length;
            }
            flags &= ~Flag.Pad;
            DataUsed -= padLength;
        }

        /// <summary>
        /// Reverses PadDeflate: opens a gap at each range's position by shifting the tail right,
        /// zeroes the gap, and ends with DataUsed at exactly PieceLength.
        /// </summary>
        private void PadInflate(List<MetaFile.PadRange> padding, long offset)
        {
            if (flags.HasFlag(Flag.Pad))
            {
                return;
            }

            foreach (var pad in padding)
            {
                int index = (int)(pad.Offset - offset);
                // The copy length PieceLength - index - pad.Length keeps the shifted tail within
                // one full piece, so bytes that would land past PieceLength are not moved.
                Buffer.BlockCopy(Data, index, Data, index + pad.Length, meta.PieceLength - index - pad.Length);
                Array.Clear(Data, index, pad.Length);
            }
            flags |= Flag.Pad;
            DataUsed = meta.PieceLength;
        }

        public void Write(System.IO.Stream destStream, long sourceOffset, int count)
        {
            // The offset is converted to int and throws OverflowException if it exceeds
            // int.MaxValue.
            destStream.Write(Data, Convert.ToInt32(sourceOffset), count);
        }

        /// <summary>
        /// No capacity check; appending past the end of Data throws IndexOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Append(byte source)
        {
            Data[DataUsed++] = source;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Append(byte[] source, long sourceOffset, int count)
        {
            Array.Copy(source, sourceOffset, Data, DataUsed, count);
            DataUsed += count;
        }

        /// <summary>
        /// Never lets DataUsed go below zero: truncating 50 bytes from 30 leaves 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Truncate(int count)
        {
            DataUsed -= Math.Min(DataUsed, count);
        }

        /// <summary>
        /// Drops up to count bytes from the end, first copying the bytes starting at the new end
        /// into target at targetOffset when a target is given.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Truncate(int count, byte[]? target, long targetOffset)
        {
            var truncated = Math.Min(DataUsed, count);
            if (target != null)
            {
                Array.Copy(Data, DataUsed - truncated, target, targetOffset, count);
            }
            DataUsed -= truncated;
        }


        /// <summary>
        /// Resets flags and counters for reuse without clearing the buffer or the password.
        /// </summary>
        public void ResetData()
        {
            flags = Flag.None;
            DataUsed = 0;
            SourceIndexStart = 0;
            SourceCount = 0;
        }

        /// <summary>
        /// Hashes the piece in its canonical form: all storage layers removed and padding present
        /// or absent as the metafile's HashPadding says, so the digest does not depend on how the
        /// piece was stored.
        /// </summary>
        public byte[] Digest(List<MetaFile.PadRange> padding, long offset = 0)
        {
            if (meta.Pieces!.HashPadding)
            {
                ApplyFlags(Flag.Pad, padding, offset);
            }
            else
            {
                ApplyFlags(0, padding, offset);
            }
            return Data.ToHash(meta.PieceHashAlgorithm!, 0, DataUsed);
        }

        public byte[] Digest(int index)
        {
            // The offset is computed in long so large indexes do not overflow, e.g. index 3000
            // with 1 MiB pieces gives about 3.1 billion, past int.MaxValue.
            return Digest(meta.IndexPadRanges(index), ((long)index) * meta.PieceLength);
        }

        public void ApplyFlags(Flag storageFlags, int index)
        {
            ApplyFlags(storageFlags, meta.IndexPadRanges(index), ((long)index) * meta.PieceLength);
        }

        /// <summary>
        /// Brings Data from its current layers to storageFlags. For example from Pad|GZip|AES256 to
        /// Pad: the data is decrypted because AES is not wanted, inflated because GZip is not
        /// wanted, PadInflate returns early since Pad is already set, and nothing is re-applied.
        /// </summary>
        public void ApplyFlags(Flag storageFlags, List<MetaFile.PadRange> padding, long offset)
        {
            // An inner layer (pad, then gzip) changes only once the layers over it are undone.
            if (!storageFlags.HasFlag(Flag.AES256) || (flags & (Flag.GZip | Flag.Pad)) != (storageFlags & (Flag.GZip | Flag.Pad)))
            {
                // Decryption is skipped only when the target keeps AES and the gzip and pad layers
                // beneath are already as wanted, which leaves an encrypted piece untouched.
                AESDecrypt(256);
            }
            if (!storageFlags.HasFlag(Flag.GZip) || (flags & Flag.Pad) != (storageFlags & Flag.Pad))
            {
                GZipInflate();
            }
            if (storageFlags.HasFlag(Flag.Pad))
            {
                PadInflate(padding, offset);
            }
            else
            {
                PadDeflate(padding, offset);
            }
            if (storageFlags.HasFlag(Flag.GZip))
            {
                GZipDeflate();
            }
            if (storageFlags.HasFlag(Flag.AES256))
            {
                AESEncrypt(256);
            }
        }

        /// <summary>
        /// Applies targetFlags, then writes signature, flags word, optional VCDiff source fields
        /// and the data to targetLocation, and returns the total bytes written.
        /// </summary>
        public int Save(int index, Uri targetLocation, Flag targetFlags, string? targetPassword)
        {
            int saveSize = signatureV1.Length + sizeof(ushort);
            // Sets the password before ApplyFlags so the same value is used to decrypt the current
            // data and to encrypt for the target.
            Password = targetPassword;

            if (targetFlags.HasFlag(Flag.VCDiff))
            {
                saveSize += sizeof(int) + sizeof(byte);
            }
            ApplyFlags(targetFlags, index);
            if (targetFlags.HasFlag(Flag.VCDiff))
            {
                // The VCDiff bit is only recorded in the header; ApplyFlags does not encode or
                // decode it.
                flags |= Flag.VCDiff;
            }
            else
            {
                flags &= ~Flag.VCDiff;
            }
            using (var targetStream = new System.IO.MemoryStream(DataUsed + saveSize))
            {
                // Low-Level Signature
                targetStream.Write(signatureV1, 0, signatureV1.Length);
                targetStream.WriteUInt16BE((ushort)flags);

                if (targetFlags.HasFlag(Flag.VCDiff))
                {
                    targetStream.WriteInt32BE(SourceIndexStart);
                    // SourceCount is written as a single byte, so only its low 8 bits are stored.
                    targetStream.WriteByte((byte)SourceCount);
                }

                targetStream.Write(Data, 0, DataUsed);
                // Rewinds the stream so the location's Save reads the whole header and body from
                // the beginning.
                targetStream.Position = 0;
                targetLocation.Save(targetStream);
            }
            return DataUsed + saveSize;
        }

        /// <summary>
        /// Concatenates the requested file slices into Data in list order, skipping zero-length
        /// requests, and treats the result as plain unpadded data.
        /// </summary>
        public void Load(ReleaseStream currentStream, List<MetaFile.StorageRequest> requests)
        {
            flags = Flag.None;
            int index = 0;
            foreach (var request in requests)
            {
                if (request.Length == 0)
                {
                    continue;
                }
                // Files are addressed by their offset in the unpadded release stream, so the slice
                // starts at the file's unpadded offset plus the offset within the file.
                currentStream.Seek(request.File.UnpaddedOffset + request.FileOffset, System.IO.SeekOrigin.Begin);

                try
                {
                    currentStream.ReadExactly(Data, index, request.Length);
                }
                catch (EndOfStreamException ex)
                {
                    throw new EndOfStreamException($"Unexpected end of storage request {request.File.Name}({request.FileOffset}): {ex.Message}", ex);
                }
                index += request.Length;
            }
            DataUsed = index;
        }

        /// <summary>
        /// Takes flags and password from the settings, reads the stored piece through the shared
        /// cache, and lets a signature header override those flags when one is present.
        /// </summary>
        public void Load(StorageSettings settings, int index)
        {
            flags = settings.Flags;
            Password = settings.Password;

            using (var generalStream = Cache.ToReadableStream(settings, meta, index))
            { 
                // The check runs before DataUsed is set, so an oversized stored piece fails
                // without touching the buffer.
                if (generalStream.Length > Data.Length)
                {
                    throw new System.IO.InvalidDataException("File exceeds piece length " + settings.Location.OriginalString);
                }
                DataUsed = Convert.ToInt32(generalStream.Length);
                if (DataUsed > 0)
                {
                    try
                    {
                        generalStream.ReadExactly(Data, 0, DataUsed);
                    }
                    catch (EndOfStreamException ex)
                    {
                        throw new EndOfStreamException($"Unexpected end of piece({index}): {ex.Message}", ex);
                    }
                }
            }
            if (HasSignatureVersion1())
            {
                // Low-Level Signature
                int signatureSize = signatureV1.Length + sizeof(ushort);
                flags = (Flag)Data.ReadUInt16BE(signatureV1.Length);
                // Shifts the body down over the six header bytes so later layer handling sees only
                // the payload.
                Buffer.BlockCopy(Data, signatureSize, Data, 0, DataUsed - signatureSize);
                DataUsed -= signatureSize;
            }
        }

        /// <summary>
        /// Copies the caller's bytes into Data and takes the given flags as describing their
        /// current layers.
        /// </summary>
        public void LoadRaw(byte[] data, int dataOffset, int dataUsed, Flag dataFlags, int sourceIndexStart = 0, int sourceCount = 0)
        {
            flags = dataFlags;
            Buffer.BlockCopy(data, dataOffset, Data, 0, dataUsed);
            DataUsed = dataUsed;
            SourceIndexStart = sourceIndexStart;
            SourceCount = sourceCount;
        }

        /// <summary>
        /// Walks the pieces before index adding each unpadded length; e.g. with 1024-byte pieces
        /// and 24 pad bytes in piece 0, piece 1 starts at 1000. The cost grows linearly with the
        /// index.
        /// </summary>
        private long Seek(System.IO.Stream currentStream, int index)
        {
            long offset = 0;
            for (int i = 0; i < meta.Pieces!.Digests.Count; i++)
            {
                if (i == index)
                {
                    return currentStream.Seek(offset, System.IO.SeekOrigin.Begin);
                }
                offset += (meta.PieceLength - meta.IndexPadLength(i));
            }
            throw new ArgumentOutOfRangeException($"Piece out of bounds ({index})");
        }

        /// <summary>
        /// Reads one piece from the unpadded release stream, so the length is PieceLength minus
        /// this piece's padding and flags start as None.
        /// </summary>
        public void Load(ReleaseStream currentStream, int index)
        {
            // Compares references, so a stream for an equal but separate metafile object is
            // rejected.
            if (meta != currentStream.Meta)
            {
                throw new System.IO.InvalidDataException("Stream doesn't match metafile");
            }
            flags = Flag.None;
            Password = currentStream.Settings.Password;
            DataUsed = meta.PieceLength - meta.IndexPadLength(index);
            Seek(currentStream, index);
            try
            {
                currentStream.ReadExactly(Data, 0, DataUsed);
            }
            catch (EndOfStreamException ex)
            {
                throw new EndOfStreamException($"Unexpected end of piece stream({index}): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The returned stream reads Data directly without copying, so changing the piece
        /// afterwards changes what the stream yields.
        /// </summary>
        public Stream ToReadableStream(Flag storageFlags, int index)
        {
            ApplyFlags(storageFlags, index);
            return new LimitedStream(new MemoryStream(Data, false), DataUsed);
        }

        /// <summary>
        /// Builds a bit field of content slices: the scanner cuts the plain data into slices, and
        /// each slice's MD5 gives a 16-bit position from its first two bytes read little-endian,
        /// e.g. 0x34 then 0x12 sets bit 0x1234.
        /// </summary>
        public void Index(BitField bits, int index)
        {
            if (indexScanner == null)
            {
                indexScanner = new IndexScan();
            }

            // The callback is reassigned on every call so it captures the current bits argument
            // while the scanner itself is reused.
            indexScanner.OnSlice = (slice, bytesUsed) =>
            {
                var hash = indexScanner!.MD5Algorithm!.ComputeHash(slice, 0, bytesUsed);
                int value = hash[0] | (hash[1] << 8);
                bits.SetAt(value, true);
            };

            // Removes every layer, padding included, so the index reflects only the file content.
            ApplyFlags(0, index);
            bits.ClearAll();
            indexScanner.Reset();
            indexScanner.Process(Data, DataUsed);
            indexScanner.Final();
        }

        /// <summary>
        /// Encodes Data against the given source window into writer; the encoder is created on
        /// first use with that call's sourceWindowMax and reused afterwards, so later
        /// sourceWindowMax values are ignored.
        /// </summary>
        public void VCDiffDeflate(CodeTableWriter writer, byte[] sourceWindow, int sourceWindowUsed, int sourceWindowMax)
        {
            if (vcdiffEncoder == null)
            {
                vcdiffEncoder = new Encoder(sourceWindowMax);
            }
            vcdiffEncoder.Reset(sourceWindow, sourceWindowUsed);
            vcdiffEncoder.Encode(Data, DataUsed, true, writer);
        }

        /// <summary>
        /// Lowers the split count until each split gets at least RangeMinimum pieces: with 35
        /// pieces, 8 splits and minimum 10, it steps down to 3 since 35 / 3 = 11. Values of 1 or
        /// less come back unchanged.
        /// </summary>
        public static int RangeCalculateSplits(int numPieces, int splits)
        {
            // Don't partition too small
            while (splits > 1)
            {
                if ((numPieces / splits) >= RangeMinimum) 
                {
                    break;
                }
                splits--;
            }
            return splits;
        }

        /// <summary>
        /// Runs processAction on contiguous inclusive ranges, one worker per range, while the timer
        /// calls timerAction every updateInterval seconds; the timer is disposed only after every
        /// range finishes.
        /// </summary>
        public static void RangeForEach(int numPieces, int splits, int updateInterval, Action? timerAction, Action<int, int> processAction)
        {
            splits = RangeCalculateSplits(numPieces, splits);
            Log.Report(LogMessageType.Verbose, "Initialize range workers", new OrderedDictionary<string, object?>() { { "workers", splits } });
            var updateFrequency = TimeSpan.FromSeconds(updateInterval);
            using (var timer = new NonRentrantTimer(_ =>
            {
                timerAction?.Invoke();
            }, null, updateFrequency, updateFrequency))
            {
                int splitSize = numPieces / splits;
                Parallel.For(0, splits, new ParallelOptions() { MaxDegreeOfParallelism = splits }, (i) =>
                {
                    var start = i * splitSize;
                    // The last worker takes the remainder: 35 pieces in 3 splits give 11 each, so
                    // ranges are 0–10, 11–21 and 22–34.
                    var end = i == (splits - 1) ? Math.Max(numPieces - 1, 0) : ((i + 1) * splitSize) - 1;
                    processAction?.Invoke(start, end);
                });
            }
        }

        /// <summary>
        /// Runs processAction once per piece with the same start and end, with at most
        /// concurrentRequest pieces in progress at once, and blocks until all are done.
        /// </summary>
        public static void ForEach(int numPieces, int concurrentRequest, int updateInterval, Action? timerAction, Action<int, int> processAction)
        {
            Log.Report(LogMessageType.Verbose, "Initialize piece workers", new OrderedDictionary<string, object?>() { { "workers", concurrentRequest } });
            var updateFrequency = TimeSpan.FromSeconds(updateInterval);
            using (var timer = new NonRentrantTimer(_ =>
            {
                timerAction?.Invoke();
            }, null, updateFrequency, updateFrequency))
            {
                Parallel.For(0, numPieces, new ParallelOptions() { MaxDegreeOfParallelism = concurrentRequest }, (i) =>
                {
                    processAction?.Invoke(i, i);
                });
            }
        }

        /// <summary>
        /// Drops the buffer and helpers so they can be collected; any later use of this piece fails
        /// with a null reference.
        /// </summary>
        public void Dispose()
        {
            Data = null!;
            meta = null!;
            indexScanner = null;
            vcdiffEncoder = null;

            GC.SuppressFinalize(this);
        }
    }
}
