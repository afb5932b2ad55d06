/*
 * Decodes an ADC-compressed byte stream as it is read, as a read-only, forward-only Stream.
 * ReadByte takes one control byte from BaseStream, decodes the whole chunk it introduces into
 * Chunk, and then returns that chunk's bytes one per call until none are left. Read just loops
 * over ReadByte. Every decoded byte is also stored in a history Window that back-reference chunks
 * copy from, so bytes must be consumed strictly in order. Window, WindowOffset, Chunk and
 * ChunkPosition carry state from one call to the next.
 */
using System;
using System.IO;
using System.IO.Compression;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    /// <summary>
    /// ADC Compression Stream
    ///
    /// https://wiki.multimedia.cx/index.php?title=Apple_HFS,
    /// </summary>
    public class ADCInputStream : Stream
    {

        public Stream BaseStream;

        /// <summary>
        /// Size of the history ring buffer; every window index is taken modulo this value.
        /// </summary>
        private const int WindowSize = 65602; //0x10042
        private byte[] Window;

        /// <summary>
        /// Bytes of the most recently decoded chunk, with ChunkPosition as the index of the next
        /// one to return; null when no chunk is pending.
        /// </summary>
        private byte[] Chunk;
        private int ChunkPosition;

        /// <summary>
        /// Grows by each chunk's length, so a new chunk's relative positions starting at WindowSize
        /// - Length map to the slots just after the previous chunk's bytes.
        /// </summary>
        private int WindowOffset;

        private enum ADCChunkType
        {
            Unknown = 0,
            Data = 0b10000000,
            Three = 0b01000000,
            Two = 0b00111111
        }

        public bool IsStreamOwner { get; set; } = true;

        /// <inheritdoc/>
        public ADCInputStream (Stream BaseStream)
        {
            this.BaseStream = BaseStream;
            this.Window = new byte[WindowSize];
        }

        /// <inheritdoc/>
        public override bool CanRead
        {
            get { return BaseStream.CanRead; }
        }

        /// <inheritdoc/>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public override long Length
        {
            // Reports the compressed base stream's length, not the number of decoded bytes.
            get { return BaseStream.Length; }
        }

        /// <inheritdoc/>
        public override long Position
        {
            // This is the compressed input position, which runs ahead of the bytes returned while
            // a chunk is only partly consumed.
            get { return BaseStream.Position; }
            set { throw new NotSupportedException("ADCInputStream position cannot be set"); }
        }

        /// <inheritdoc/>
        public override void Flush()
        {
            BaseStream.Flush();
        }

        /// <inheritdoc/>
        public override int Read (byte[] Buffer, int Offset, int Count)
        {
            if (Buffer == null)
            {
                throw new ArgumentNullException("Buffer");
            }

            // Returns early with the count so far when the input ends at a chunk boundary, so a
            // zero return means end of stream. Offset + Count must lie within Buffer.
            for (var i = 0; i < Count; i++)
            {
                var @byte = ReadByte();
                if (@byte == -1)
                {
                    return i;
                }

                Buffer[Offset + i] = (byte) @byte;
            }

            return Count;
        }

        /// <summary>
        /// Classifies a control byte by its top two bits: 1x is a literal run, 01 is a copy with a
        /// two-byte distance, and 00 is a copy whose distance is completed by the low two bits. For
        /// example, 0x85 is Data, 0x4A is Three and 0x0D is Two.
        /// </summary>
        private ADCChunkType GetChunkType (int Char)
        {
            if ((Char & 0b10000000) == 0b10000000)
            {
                return ADCChunkType.Data;
            }

            if ((Char & 0b01000000) == 0b01000000)
            {
                return ADCChunkType.Three;
            }

            return ADCChunkType.Two;
        }

        /// <summary>
        /// Literal runs give 1 to 128 bytes, Three copies 4 to 67 and Two copies 3 to 18. Worked:
        /// 0x85 gives 0x05 + 1 = 6, 0x4A gives 0x0A + 4 = 14, and 0x0D gives (0x0C &gt;&gt; 2) + 3
        /// = 6.
        /// </summary>
        private int GetChunkLength (int Char)
        {
            var ChunkType = GetChunkType(Char);

            // (B & 0x7F) + 1
            if (ChunkType == ADCChunkType.Data)
            {
                return (Char & 0b01111111) + 1;
            }

            // (B & 0x3F) + 4
            if (ChunkType == ADCChunkType.Three)
            {
                return (Char & 0b00111111) + 4;
            }

            // ((B & 0x3C) >> 2) + 3
            if (ChunkType == ADCChunkType.Two)
            {
                return ((Char & 0b00111100) >> 2) + 3;
            }

            return -1;
        }

        private void SetWindow (int Position, byte Char)
        {
            // Resetting only when the offset is already a multiple of WindowSize leaves the modulo
            // index unchanged.
            WindowOffset = WindowOffset % WindowSize == 0 ? 0 : WindowOffset;
            Window[(Position + WindowOffset) % WindowSize] = Char;
        }

        private byte GetWindow (int Position)
        {
            // Must see the same WindowOffset as the SetWindow call that stored the byte, or it
            // reads a different slot.
            return Window[(Position + WindowOffset) % WindowSize];
        }

        /// <inheritdoc/>
        public override int ReadByte()
        {
            if (Chunk != null)
            {
                if (ChunkPosition < Chunk.Length)
                {
                    var b = Chunk[ChunkPosition];
                    ChunkPosition++;
                    return b;
                }

                Chunk = null;
                ChunkPosition = 0;
            }

            var ReadByte = BaseStream.ReadByte();
            // End of input is reported only here, between chunks; running out inside a chunk
            // throws FormatException below.
            if (ReadByte == -1)
            {
                return ReadByte;
            }

            var Type = GetChunkType(ReadByte);
            var Length = GetChunkLength(ReadByte);
            if (Length == 0)
            {
                throw new FormatException("ADCInputStream invalid sequence length");
            }

            Chunk = new byte[Length];

            // Example: with WindowOffset 10 and Length 6, the offset becomes 16 and position 65596
            // + i maps to (65596 + i + 16) % 65602 = 10 + i. WindowOffset must be updated before
            // any window access for this chunk.
            var WindowPosition = WindowSize - Length;

            WindowOffset += Length;

            if (Type == ADCChunkType.Data)
            {
                for (var i = 0; i < Length; i++)
                {
                    ReadByte = BaseStream.ReadByte();
                    if (ReadByte == -1)
                    {
                        throw new FormatException("ADCInputStream unexpected end of stream");
                    }

                    Chunk[i] = (byte) ReadByte;

                    SetWindow(WindowPosition + i, Chunk[i]);
                }
            }
            else if (Type == ADCChunkType.Three || Type == ADCChunkType.Two)
            {
                var Offset = 0;

                if (Type == ADCChunkType.Three)
                {
                    ReadByte = BaseStream.ReadByte();
                    if (ReadByte == -1)
                    {
                        throw new FormatException("ADCInputStream unexpected end of stream");
                    }

                    // Three: the next two input bytes form a 16-bit big-endian distance, and this
                    // is the high byte.
                    Offset = (ReadByte << 8);
                }
                else if (Type == ADCChunkType.Two)
                {
                    // Two: the control byte's low two bits are the high bits of a 10-bit distance
                    // (0 to 1023). For example, 0x0D followed by 0x20 gives (1 << 8) + 0x20 = 288.
                    Offset = ((ReadByte & 0x3) << 8);
                }

                ReadByte = BaseStream.ReadByte();
                if (ReadByte == -1)
                {
                    throw new FormatException("ADCInputStream unexpected end of stream");
                }

                Offset += ReadByte;

                // Reads Offset + 1 positions behind the write cursor and stores each copied byte
                // before the next read. A distance shorter than Length therefore repeats a
                // pattern: with Offset 0 the last byte is repeated Length times.
                for (var i = 0; i < Length; i++)
                {
                    ReadByte = GetWindow(WindowPosition - Offset - 1);
                    Chunk[i] = (byte) ReadByte;
                    SetWindow(WindowPosition, (byte) ReadByte);
                    WindowPosition++;
                }
            }
            else
            {
                throw new FormatException("ADCInputStream invalid chunk type");
            }

            // ChunkPosition is 0 here, so the first decoded byte is returned now and the rest on
            // later calls.
            var SingleByte = Chunk[ChunkPosition];

            ChunkPosition++;

            return SingleByte;
        }

        /// <inheritdoc/>
        public override long Seek (long Offset, SeekOrigin Origin)
        {
            throw new NotSupportedException("ADCInputStream Seek not supported");
        }

        /// <inheritdoc/>
        public override void SetLength (long Value)
        {
            throw new NotSupportedException("ADCInputStream SetLength not supported");
        }

        /// <inheritdoc/>
        public override void Write (byte[] Buffer, int Offset, int Count)
        {
            throw new NotSupportedException("ADCInputStream Write not supported");
        }

        /// <inheritdoc/>
        public override void WriteByte (byte Value)
        {
            throw new NotSupportedException("ADCInputStream WriteByte not supported");
        }

        /// <inheritdoc/>
        protected override void Dispose (bool Disposing)
        {
            // BaseStream is disposed only on explicit disposal and only when this stream owns it.
            if (Disposing && IsStreamOwner)
            {
                BaseStream.Dispose();
            }
        }
    }
}
