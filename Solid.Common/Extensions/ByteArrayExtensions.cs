namespace Solid.Common.Extensions {
    using System;
    using System.Collections;
    using System.Security.Cryptography;

    public static class ByteArrayExtensions {
        public static byte[] ToHash(this byte[] data, string algorithm) {
            return data.ToHash(algorithm, 0, data.Length);
        }

        public static byte[] ToHash(this byte[] data, string algorithm, int offset, int count) {
            // The name is uppercased, so "sha256" and "SHA256" both work. A name IncrementalHash
            // does not know throws.
            using var hash = IncrementalHash.CreateHash(new HashAlgorithmName(algorithm.ToUpperInvariant()));
            hash.AppendData(data, offset, count);
            return hash.GetHashAndReset();
        }

        public static string ToHashString(this byte[] data, string algorithm) {
            return data.ToHash(algorithm).ToHexString();
        }

        public static byte[] ToSHA1(this byte[] data) {
            return SHA1.HashData(data);
        }

        public static byte[] ToSHA256(this byte[] data) {
            return SHA256.HashData(data);
        }

        public static string ToHexString(this byte[] data) {
            // Lowercase hex, two characters per byte. FileInfo ToHashString gives uppercase, so
            // compare the two case-insensitively.
            return Convert.ToHexStringLower(data);
        }

        /// <summary>
        /// CRC-32 (IEEE) of the bytes.
        /// </summary>
        public static uint ToCRC(this byte[] data) {
            var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            crc.Update(data);
            // Value is a long that holds the 32-bit checksum, so the cast loses nothing.
            return (uint)crc.Value;
        }

        public static short ToShort(this byte value) {
            // Widening from byte, so the result is always 0 to 255 and never negative.
            return value;
        }

        public static byte ReverseBits(this byte value) {
            byte result = 0;
            // Mirrors the bit order: 0x01 gives 0x80 and 0b00000110 gives 0b01100000.
            for (int i = 0; i < 8; i++, value >>= 1)
                result = (byte)((result << 1) | (value & 1));
            return result;
        }

        /// <summary>
        /// The bits as bytes, with the first bit in the highest bit of the first byte.
        /// </summary>
        public static byte[] ToReverseBytes(this BitArray bits) {
            var bytes = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(bytes, 0);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = bytes[i].ReverseBits();
            return bytes;
        }
    }
}
