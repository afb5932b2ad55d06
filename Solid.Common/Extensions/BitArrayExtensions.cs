namespace Solid.Common.Extensions {
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Text;

    public static class BitArrayExtensions {
        /// <summary>
        /// The bits as bytes, with the first bit in the lowest bit of the first byte.
        /// </summary>
        public static byte[] ToBytes(this BitArray bits) {
            // Bit 0 goes to the lowest bit of byte 0. Unused high bits of the last byte are zero.
            var bytes = new byte[bits.GetByteLength()];
            bits.CopyTo(bytes, 0);
            return bytes;
        }

        public static int GetByteLength(this BitArray bits) {
            // Rounds up to whole bytes: 9 bits need 2 bytes, 8 bits need 1, and 0 bits need 0.
            return (bits.Length + 7) / 8;
        }

        /// <summary>
        /// Grows the length to a multiple of the alignment.
        /// </summary>
        public static void Align(this BitArray bits, int alignment) {
            // Bits added by growing Length are false.
            bits.Length = bits.Length.Align((uint)alignment);
        }

        public static int GetCardinality(this BitArray bits) {
            int count = 0;
            for (int i = 0; i < bits.Length; i++)
                if (bits[i]) count++;
            return count;
        }

        /// <summary>
        /// The index of the first clear bit at or after start, or -1.
        /// </summary>
        public static int GetFirstZero(this BitArray bits, int start = 0) {
            // A negative start is treated as 0. A start at or past Length returns -1.
            for (int i = Math.Max(start, 0); i < bits.Length; i++)
                if (!bits[i]) return i;
            return -1;
        }

        public static void Print(this BitArray bits) {
            bits.Print(bits.Length, 64);
        }

        /// <summary>
        /// Writes the first count bits to the trace, columns bits a line.
        /// </summary>
        public static void Print(this BitArray bits, int count, int columns) {
            var line = new StringBuilder();
            // A count larger than Length is clipped. With columns of 0 or less the line never
            // fills, so everything prints on one line.
            for (int i = 0; i < Math.Min(count, bits.Length); i++) {
                line.Append(bits[i] ? '1' : '0');
                if (line.Length == columns) {
                    Trace.WriteLine(line.ToString());
                    line.Clear();
                }
            }
            // Flushes a last line shorter than columns.
            if (line.Length > 0) Trace.WriteLine(line.ToString());
        }
    }
}
