/*
 * Extension helpers for binary I/O over Stream, BinaryReader and BinaryWriter: big-endian integer
 * reads and writes, fixed-length and null-terminated string reads, alignment arithmetic with zero
 * padding, temporary seeks, JSON deserialisation, SHA-1 hashing and stream copying. Most
 * BinaryReader and BinaryWriter overloads forward to their BaseStream or to a sibling overload, so
 * seeking and padding share one path through Peek, WritePadding and Fill. The WriteAlign overloads
 * use the Align arithmetic to decide how many zero bytes to add, while ReadAlign skips the same
 * gap on the read side. Nothing is kept between calls; each method works on the stream it is
 * given.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Solid.Common;

namespace Solid.Common.Extensions
{
	public static class StreamExtensions
	{
        /// <summary>
        /// True once the position has reached or passed the end; reading Length needs a seekable
        /// base stream.
        /// </summary>
        public static bool IsEndOf(this BinaryReader Reader)
        {
            return (Reader.BaseStream.Position >= Reader.BaseStream.Length);
        }

        public static bool IsNotEndOf(this BinaryReader Reader)
        {
            return (!IsEndOf(Reader));
        }

        /// <summary>
        /// Returns the new absolute position reported by the base stream.
        /// </summary>
        public static long Seek(this BinaryReader Reader, long Offset, SeekOrigin Origin)
        {
            return Reader.BaseStream.Seek(Offset, Origin);
        }

        public static long Seek(this BinaryWriter Writer, long Offset, SeekOrigin Origin)
        {
            return Writer.BaseStream.Seek(Offset, Origin);
        }

        /// <summary>
        /// Writes zero bytes to move forward from Base to Offset; when Offset is not beyond Base
        /// nothing is written. Example: Base 100 and Offset 112 write 12 zero bytes.
        /// </summary>
        public static void SeekPadding(this BinaryWriter Writer, uint Base, uint Offset)
        {
            if ((Base != Offset) && (Offset > Base))
            {
                WritePadding(Writer, Offset - Base);
            }
        }

        /// <summary>
        /// Uses the current position as Base, so Offset is an absolute target position here.
        /// </summary>
        public static void SeekPadding(this BinaryWriter Writer, uint Offset)
        { 
            SeekPadding(Writer, (uint)Writer.BaseStream.Position, Offset);
        }
        
        /// <summary>
        /// Runs Action at the current position and then rewinds to where it started, so whatever
        /// Action writes or reads leaves the position unchanged.
        /// </summary>
        public static long Peek(this BinaryWriter Writer, Action Action)
        {
            return Peek(Writer.BaseStream, 0, SeekOrigin.Current, Action);
        }

        public static long Peek(this BinaryReader Reader, Action Action)
        {
            return Peek(Reader.BaseStream, 0, SeekOrigin.Current, Action);
        }

        /// <summary>
        /// Seeks to Offset from Origin before running Action, then restores the original position.
        /// </summary>
        public static long Peek(this BinaryWriter Writer, long Offset, SeekOrigin Origin, Action Action)
        {
            return Peek(Writer.BaseStream, Offset, Origin, Action);
        }

        public static long Peek(this BinaryReader Reader, long Offset, SeekOrigin Origin, Action Action)
        {
            return Peek(Reader.BaseStream, Offset, Origin, Action);
        }

        /// <summary>
        /// Saves the absolute position, seeks by Offset from Origin, runs Action, then seeks back
        /// to the saved position and returns it. The seek back only happens when Action returns
        /// normally; an exception leaves the stream wherever Action stopped.
        /// </summary>
        public static long Peek(this Stream Stream, long Offset, SeekOrigin Origin, Action Action)
        {
            long Position;
            
            Position = Stream.Position;

            Stream.Seek(Offset, Origin);
            
            Action();
            
            return Stream.Seek(Position, SeekOrigin.Begin);
        }
        
        /// <summary>
        /// Rounds Value up to the next multiple of Alignment; values already on a boundary come
        /// back unchanged. Example: 13 with alignment 8 gives Mod 5 and returns 13 + 3 = 16. An
        /// Alignment of zero throws DivideByZeroException from the % operator, and in an unchecked
        /// context a result above 65535 wraps, so 65535 with alignment 4 becomes 0.
        /// </summary>
        public static ushort Align(this ushort Value, uint Alignment)
        {
            uint Mod;
            
            Mod = Value % Alignment;

            if (Mod > 0)
            {
                return (ushort)(Value + (Alignment - Mod));
            }

            return Value;
        }

        /// <summary>
        /// Same rounding as the ushort overload, with the remainder taken on the value cast to
        /// uint.
        /// </summary>
        public static int Align(this int Value, uint Alignment)
        {
            uint Mod;
            
            Mod = (uint)Value % Alignment;

            if (Mod > 0)
            {
                return (int)(Value + (Alignment - Mod));
            }

            return Value;
        }

        public static uint Align(this uint Value, uint Alignment)
        {
            uint Mod;
            
            Mod = Value % Alignment;

            if (Mod > 0)
            {
                return Value + (Alignment - Mod);
            }

            return Value;
        }

        /// <summary>
        /// The remainder is computed in 64-bit arithmetic before being narrowed to the uint Mod.
        /// </summary>
        public static long Align(this long Value, uint Alignment)
        {
            uint Mod;
            
            Mod = (uint)(Value % Alignment);

            if (Mod > 0)
            {
                return Value + (Alignment - Mod);
            }

            return Value;
        }

        public static ulong Align(this ulong Value, uint Alignment)
        {
            uint Mod;
            
            Mod = (uint)(Value % Alignment);

            if (Mod > 0)
            {
                return Value + (Alignment - Mod);
            }

            return Value;
        }

        /// <summary>
        /// Skips forward to the next multiple of Alignment by reading the gap and returns the
        /// skipped bytes, or null when the position is already aligned. Example: at position 10
        /// with alignment 4 the remainder is 2, so 2 bytes are read and the position becomes 12.
        /// </summary>
        public static byte[] ReadAlign(this BinaryReader Reader, uint Alignment)
        {
        	long Mod;
            
            Mod = (Reader.BaseStream.Position % Alignment);

            if (Mod > 0)
            {
                return Reader.ReadBytes((int)(Alignment - Mod));
            }

            return(null);
        }

        /// <summary>
        /// Decodes a 16-bit value starting at Offset: BitConverter reads it in host order and, on
        /// little-endian hosts, the value goes through Endian.Swap before it is returned. Bytes
        /// must hold at least Offset + 2 bytes or BitConverter throws.
        /// </summary>
        public static ushort ReadUInt16BE(this byte[] Bytes, int Offset = 0)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(BitConverter.ToUInt16(Bytes, Offset));
            }
            else
            {
                return BitConverter.ToUInt16(Bytes, 0);
            }
        }
        
        /// <summary>
        /// Consumes two bytes; if fewer remain, ReadBytes returns a shorter array and BitConverter
        /// throws ArgumentException.
        /// </summary>
        public static ushort ReadUInt16BE(this BinaryReader Reader)
        {
            return ReadUInt16BE(Reader.ReadBytes(2));
        }

        /// <summary>
        /// Reads two bytes into a zeroed buffer and decodes them with the byte-array overload at
        /// offset zero.
        /// </summary>
        public static ushort ReadUInt16BE(this Stream Reader)
        {
            byte[] Buffer;
            
            Buffer = new byte[2];
            
            Reader.Read(Buffer, 0, 2);
            
            return ReadUInt16BE(Buffer);
        }

        public static short ReadInt16BE(this byte[] Bytes, int Offset = 0)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(BitConverter.ToInt16(Bytes, Offset));
            }
            else
            {
                return BitConverter.ToInt16(Bytes, 0);
            }
        }
        
        public static short ReadInt16BE(this BinaryReader Reader)
        {
            return ReadInt16BE(Reader.ReadBytes(2));
        }

        public static short ReadInt16BE(this Stream Reader)
        {
            byte[] Buffer;
            
            Buffer = new byte[2];

            Reader.Read(Buffer, 0, 2);
            
            return ReadInt16BE(Buffer);
        }

        /// <summary>
        /// Same pattern as ReadUInt16BE with four bytes, so Bytes needs Offset + 4 bytes available.
        /// </summary>
        public static uint ReadUInt32BE(this byte[] Bytes, int Offset = 0)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(BitConverter.ToUInt32(Bytes, Offset));
            }
            else
            {
                return BitConverter.ToUInt32(Bytes, 0);
            }
        }
        
        public static uint ReadUInt32BE(this BinaryReader Reader)
        {
            return ReadUInt32BE(Reader.ReadBytes(4));
        }

        public static uint ReadUInt32BE(this Stream Reader)
        {
            byte[] Buffer;
            
            Buffer = new byte[4];
            
            Reader.Read(Buffer, 0, 4);
            
            return ReadUInt32BE(Buffer);
        }

        public static int ReadInt32BE(this byte[] Bytes, int Offset = 0)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(BitConverter.ToInt32(Bytes, Offset));
            }
            else
            {
                return BitConverter.ToInt32(Bytes, 0);
            }
        }
        
        public static int ReadInt32BE(this BinaryReader Reader)
        {
            return ReadInt32BE(Reader.ReadBytes(4));
        }

        public static int ReadInt32BE(this Stream Reader)
        {
            byte[] Buffer;
            
            Buffer = new byte[4];
            
            Reader.Read(Buffer, 0, 4);
            
            return ReadInt32BE(Buffer);
        }

        /// <summary>
        /// Same pattern with eight bytes, so Bytes needs Offset + 8 bytes available.
        /// </summary>
        public static ulong ReadUInt64BE(this byte[] Bytes, int Offset = 0)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(BitConverter.ToUInt64(Bytes, Offset));
            }
            else
            {
                return BitConverter.ToUInt64(Bytes, 0);
            }
        }
        
        public static ulong ReadUInt64BE(this BinaryReader Reader)
        {
            return ReadUInt64BE(Reader.ReadBytes(8));
        }

        public static ulong ReadUInt64BE(this Stream Reader)
        {
            byte[] Buffer;
            
            Buffer = new byte[8];
            
            Reader.Read(Buffer, 0, 8);
            
            return ReadUInt64BE(Buffer);
        }

        public static long ReadInt64BE(this byte[] Bytes, int Offset = 0)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(BitConverter.ToInt64(Bytes, Offset));
            }
            else
            {
                return BitConverter.ToInt64(Bytes, 0);
            }
        }
        
        public static long ReadInt64BE(this BinaryReader Reader)
        {
            return ReadInt64BE(Reader.ReadBytes(8));
        }

        public static long ReadInt64BE(this Stream Reader)
        {
            byte[] Buffer;
            
            Buffer = new byte[8];
            
            Reader.Read(Buffer, 0, 8);
            
            return ReadInt64BE(Buffer);
        }
        
        /// <summary>
        /// CharLength is a byte count: that many bytes are read and decoded as UTF-8, so multi-byte
        /// characters give a string shorter than CharLength. Example: CharLength 4 over the bytes
        /// of "é" plus two ASCII letters yields three characters.
        /// </summary>
        public static string ReadStringUTF8(this BinaryReader Reader, int CharLength)
        {
            byte[] Buffer;
            
            Buffer = Reader.ReadBytes(CharLength);
            
            return Encoding.UTF8.GetString(Buffer);
        }

        public static string ReadStringUTF8(this Stream Stream, int CharLength)
        {
            byte[] Buffer;
            
            Buffer = new byte[CharLength];

            Stream.Read(Buffer, 0, CharLength);            
            
            return Encoding.UTF8.GetString(Buffer);
        }

        /// <summary>
        /// Reads CharLength UTF-16 code units, two bytes each since Marshal.SizeOf(ushort) is 2,
        /// and decodes them as little-endian. Example: CharLength 5 reads 10 bytes.
        /// </summary>
        public static string ReadStringUnicode(this BinaryReader Reader, int CharLength)
        {
            byte[] Buffer;
            
            Buffer = Reader.ReadBytes(CharLength * Marshal.SizeOf(typeof(ushort)));
            
            return Encoding.Unicode.GetString(Buffer);
        }
        
        /// <summary>
        /// Same byte count as ReadStringUnicode, decoded as big-endian UTF-16.
        /// </summary>
        public static string ReadStringUnicodeBE(this BinaryReader Reader, int CharLength)
        {
            byte[] Buffer;
            
            Buffer = Reader.ReadBytes(CharLength * Marshal.SizeOf(typeof(ushort)));

            return Encoding.BigEndianUnicode.GetString(Buffer);
        }
        
        /// <summary>
        /// Discards Number bytes; near the end ReadBytes returns fewer without throwing.
        /// </summary>
        public static void ReadPadding(this BinaryReader Reader, uint Number)
        {
            Reader.ReadBytes((int)(Number));
        }

        /// <summary>
        /// Discards Number bytes with one ReadByte call each; at end of stream ReadByte returns -1
        /// and the loop still counts down, so it always stops after Number calls.
        /// </summary>
        public static void ReadPadding(this Stream Stream, uint Number)
        {
            while (Number > 0)
            {
                Stream.ReadByte();

                Number -= 1;
            }
        }
        
        /// <summary>
        /// Runs Action over a BinaryReader on a MemoryStream wrapping Data; both are disposed when
        /// Action returns, so Action must not keep the reader.
        /// </summary>
        public static void ReadProxy(this BinaryReader Reader, byte[] Data, Action<BinaryReader> Action)
        {
            using (MemoryStream Stream = new MemoryStream(Data)) 
            {
            	using (BinaryReader BinaryReader = new BinaryReader(Stream)) 
            	{
                	Action.Invoke(BinaryReader);
                }
            }
        }

        /// <summary>
        /// Same as ReadProxy but called on the byte array itself.
        /// </summary>
        public static void ReaderProxy(this byte[] Data, Action<BinaryReader> Action)
        {
            using (MemoryStream Stream = new MemoryStream(Data)) 
            {
            	using (BinaryReader BinaryReader = new BinaryReader(Stream)) 
            	{
                	Action.Invoke(BinaryReader);
                }
            }
        }

        /// <summary>
        /// Pads with zero bytes from Base to the next multiple of Alignment. Example: Base 13 with
        /// alignment 8 aligns to 16, so 3 zero bytes are written; Base 16 writes nothing.
        /// </summary>
        public static void WriteAlign(this BinaryWriter Writer, uint Base, uint Alignment)
        {
        	if (Align(Base, Alignment) > Base)
        	{
        		WritePadding(Writer, Align(Base, Alignment) - Base);
            }
        }

        /// <summary>
        /// Aligns from the current position of the underlying stream.
        /// </summary>
        public static void WriteAlign(this BinaryWriter Writer, uint Alignment)
        {
            WriteAlign(Writer, (uint)Writer.BaseStream.Position, Alignment);
        }

        /// <summary>
        /// Writes Data, then pads so the next write starts on an Alignment boundary counted from
        /// the start of the stream.
        /// </summary>
        public static void WriteAlign(this BinaryWriter Writer, byte[] Data, uint Alignment)
        {
        	Writer.Write(Data);
        
            WriteAlign(Writer, Alignment);
        }

        public static void WriteAlign(this BinaryWriter Writer, byte[] Data, int Index, int Count, uint Alignment)
        {
        	Writer.Write(Data, Index, Count);
        
            WriteAlign(Writer, Alignment);
        }
        
        /// <summary>
        /// The padding count depends only on Base, not on the stream's position.
        /// </summary>
        public static void WriteAlign(this Stream Stream, uint Base, uint Alignment)
        {
        	if (Align(Base, Alignment) > Base)
        	{
        		WritePadding(Stream, Align(Base, Alignment) - Base);
            }
        }

        public static void WriteAlign(this Stream Stream, uint Alignment)
        {
            WriteAlign(Stream, (uint)Stream.Position, Alignment);
        }

        public static void WriteAlign(this Stream Stream, byte[] Data, uint Alignment)
        {
        	Stream.Write(Data, 0, Data.Length);
        
            WriteAlign(Stream, Alignment);
        }

        public static void WriteAlign(this Stream Stream, byte[] Data, int Index, int Count, uint Alignment)
        {
        	Stream.Write(Data, Index, Count);
        
            WriteAlign(Stream, Alignment);
        }        
        
        /// <summary>
        /// Returns Value as big-endian bytes: on little-endian hosts it goes through Endian.Swap
        /// before ToBytes.
        /// </summary>
        public static byte[] ToBE(this ushort Value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(Value).ToBytes();
            }
            else
            {
                return Value.ToBytes();
            }
        }
        
        public static void WriteUInt16BE(this Stream Writer, ushort Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        /// <summary>
        /// Writes the bytes with Write(byte[], int, int), so BinaryWriter's own little-endian
        /// encoding of ushort is not used.
        /// </summary>
        public static void WriteUInt16BE(this BinaryWriter Writer, ushort Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static byte[] ToBE(this short Value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(Value).ToBytes();
            }
            else
            {
                return Value.ToBytes();
            }
        }
        
        public static void WriteInt16BE(this BinaryWriter Writer, short Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }
        
        public static void WriteInt16BE(this Stream Writer, short Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static byte[] ToBE(this uint Value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(Value).ToBytes();
            }
            else
            {
                return Value.ToBytes();
            }
        }

        public static void WriteUInt32BE(this Stream Writer, uint Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static void WriteUInt32BE(this BinaryWriter Writer, uint Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static byte[] ToBE(this int Value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(Value).ToBytes();
            }
            else
            {
                return Value.ToBytes();
            }
        }
       
        public static void WriteInt32BE(this Stream Writer, int Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }
        
        public static void WriteInt32BE(this BinaryWriter Writer, int Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static byte[] ToBE(this ulong Value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(Value).ToBytes();
            }
            else
            {
                return Value.ToBytes();
            }
        }

        public static void WriteUInt64BE(this Stream Writer, ulong Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static void WriteUInt64BE(this BinaryWriter Writer, ulong Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        public static byte[] ToBE(this long Value)
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.Swap(Value).ToBytes();
            }
            else
            {
                return Value.ToBytes();
            }
        }
       
        public static void WriteInt64BE(this Stream Writer, long Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }
        
        public static void WriteInt64BE(this BinaryWriter Writer, long Value)
        {
            byte[] Buffer;
            
            Buffer = ToBE(Value);
            
            Writer.Write(Buffer, 0, Buffer.Length);
        }

        /// <summary>
        /// Writes the raw UTF-8 bytes with no length prefix and no terminator, unlike
        /// BinaryWriter.Write(string), which prefixes a length.
        /// </summary>
        public static void WriteStringUTF8(this BinaryWriter Writer, string Value)
        {
            byte[] Buffer;
            
            Buffer = Encoding.UTF8.GetBytes(Value);

            Writer.Write(Buffer);
        }

        public static void WriteStringUTF8(this Stream Stream, string Value)
        {
            byte[] Buffer;
            
            Buffer = Encoding.UTF8.GetBytes(Value);

            Stream.Write(Buffer, 0, Buffer.Length);
        }

        /// <summary>
        /// UTF-16 little-endian bytes, two per code unit, with no length prefix or terminator.
        /// </summary>
        public static void WriteStringUnicode(this BinaryWriter Writer, string Value)
        {
            byte[] Buffer;
            
            Buffer = Encoding.Unicode.GetBytes(Value);

            Writer.Write(Buffer);
        }

        /// <summary>
        /// Big-endian UTF-16 bytes, again without a length prefix or terminator.
        /// </summary>
        public static void WriteStringUnicodeBE(this BinaryWriter Writer, string Value)
        {
            byte[] Buffer;
            
            Buffer = Encoding.BigEndianUnicode.GetBytes(Value);

            Writer.Write(Buffer);
        }

        /// <summary>
        /// Writes Number zero bytes directly to BaseStream through Fill.
        /// </summary>
        public static void WritePadding(this BinaryWriter Writer, uint Number)
        {
            Fill(Writer.BaseStream, 0x00, Number);
        }

        public static void WritePadding(this Stream Stream, uint Number)
        {
            Fill(Stream, 0x00, Number);
        }

        /// <summary>
        /// Collects everything Action writes into a fresh MemoryStream and returns the bytes as an
        /// array.
        /// </summary>
        public static byte[] WriteProxy(this BinaryWriter Writer, Action<BinaryWriter> Action)
        {
        	byte[] Buffer;

        	Buffer = null;

            using (MemoryStream Stream = new MemoryStream()) 
            {
            	using (BinaryWriter BinaryWriter = new BinaryWriter(Stream)) 
            	{
                	Action.Invoke(BinaryWriter);
                }
                
                // This is MemoryStream's own ToArray, which instance-method lookup prefers over
                // the ToArray extension below; it still works after disposing the BinaryWriter has
                // closed the stream.
                Buffer = Stream.ToArray();
            }
            
            return Buffer;
        }

        /// <summary>
        /// Copies from the current position to the end into a new array, using a buffer as large as
        /// the whole stream and reading until Read returns 0. Length must be available, so a
        /// non-seekable Source throws NotSupportedException. Example: a 100-byte stream at position
        /// 40 yields 60 bytes.
        /// </summary>
        public static byte[] ToArray(this Stream Source)
        {
        	byte[] Buffer;
            int Readed;

            Buffer = new byte[Source.Length];
            
            Readed = 0;

            using (MemoryStream Target = new MemoryStream()) 
            {
		        while ((Readed = Source.Read(Buffer, 0, Buffer.Length)) > 0)
		        {
		        	Target.Write(Buffer, 0, Readed);
		        }

				return Target.ToArray();
            }
        }

        /// <summary>
        /// Hashes the entire stream from offset zero with SHA-1, whatever the current position,
        /// then seeks back so the caller's position is kept. Requires a seekable Source and returns
        /// the 20-byte digest.
        /// </summary>
        public static byte[] ToSHA1(this Stream Source)
        {
            byte[] Buffer;
			long? Position;

        	Buffer = null;
        	
        	Position = Source.Position;

            Source.Seek(0, SeekOrigin.Begin);

            using (System.Security.Cryptography.SHA1Managed Sha1 = new System.Security.Cryptography.SHA1Managed()) 
            {
                // ComputeHash reads from the seek target to the end of the stream.
                Buffer = Sha1.ComputeHash(Source);
            }

            Source.Seek(Position.Value, SeekOrigin.Begin);

            return Buffer;
        }

        /// <summary>
        /// Reads UTF-16 little-endian code units two bytes at a time until a zero unit or until
        /// fewer than two bytes remain; the terminator is consumed but not returned. Example: bytes
        /// 41 00 42 00 00 00 give "AB" and leave the position after the final zero pair.
        /// </summary>
        public static string ReadNullTerminatedString(this BinaryReader Reader)
        {
            StringBuilder Output;
            string Character;

            Output = new StringBuilder();
            
            // The bound keeps two bytes available for each ReadBytes(2); a single trailing odd
            // byte is left unread.
            while (Reader.BaseStream.Position <= (Reader.BaseStream.Length - 2)) 
            {
                Character = Encoding.Unicode.GetString(Reader.ReadBytes(2));

                if (Character.Length == 0 || Character[0] == 0) 
                {
                    break;
                }
                else
                {
                    Output.Append(Character);
                }
            }

            return Output.ToString();
        }

        /// <summary>
        /// Reads single bytes until a zero byte or end of stream; each byte becomes the char with
        /// the same code, so bytes 0x80 to 0xFF map to Latin-1 characters rather than being
        /// decoded.
        /// </summary>
        public static string ReadNullTerminatedAsciiString(this BinaryReader Reader)
        {
            StringBuilder Output;
            char Character;

            Output = new StringBuilder();
            
            while (Reader.BaseStream.Position <= (Reader.BaseStream.Length - 1)) 
            {
                Character = (char)Reader.ReadByte();

                if (Character == 0)
                {
                    break;
                }
                else
                {
                    Output.Append(Character);
                }
            }

            return Output.ToString();
        }

        /// <summary>
        /// Deserializes T from Source with a Newtonsoft.Json serializer that has
        /// Json.BitArrayConverter registered. Disposing the StreamReader also closes Source, so the
        /// stream can't be used after the call.
        /// </summary>
        public static T FromJsonStream<T>(this Stream Source)
        {
            Newtonsoft.Json.JsonSerializer Serializer;
            T Result;

			Serializer = new Newtonsoft.Json.JsonSerializer();
			Serializer.Converters.Add(new Json.BitArrayConverter());

			using (StreamReader Reader = new StreamReader(Source))
			{
				Result = (T)Serializer.Deserialize(Reader, typeof(T));
			}
			
            return Result;
        }

        /// <summary>
        /// Encodes Json as UTF-8 and parses it through FromJsonStream.
        /// </summary>
        public static T FromJsonString<T>(this string Json)
        {
            T Result;

            using (MemoryStream Source = new MemoryStream(Encoding.UTF8.GetBytes(Json)))
            {
                Result = FromJsonStream<T>(Source);
            }

            return Result;
        }

        /// <summary>
        /// Opens Path read-only; a missing file throws FileNotFoundException from FileStream.
        /// </summary>
        public static T FromJsonFile<T>(this string Path)
        {
            T Result;

            using (FileStream Source = new FileStream(Path, FileMode.Open, FileAccess.Read))
            {
                Result = FromJsonStream<T>(Source);
            }

            return Result;
        }

        /// <summary>
        /// Writes Count copies of Value using one reusable chunk: up to 128 bytes filled by hand
        /// for a non-zero value, or up to 4096 bytes for zero, which a new array already holds.
        /// Example: Value 0 and Count 10000 writes 4096, 4096 and then 1808 bytes.
        /// </summary>
        public static void Fill(this Stream Stream, byte Value, uint Count)
        {
            byte[] Buffer;

            if (Count == 0)
            {
                return;
            }

            if (Value != 0)
            {
                Buffer = new byte[Math.Min(Count, 128)];

                for (int Index = 0; Index < Buffer.Length; Index++)
                {
                    Buffer[Index] = Value;
                }
            }
            else
            {
                Buffer = new byte[Math.Min(Count, (4 * 1024))];
            }

            // Full chunks are written while more than one chunk remains; the rest, between 1 and
            // Buffer.Length bytes, goes out below.
            while (Count > Buffer.Length)
            {
                Stream.Write(Buffer, 0, Buffer.Length); Count -= (uint)Buffer.Length;
            }

            if (Count > 0)
            {
                Stream.Write(Buffer, 0, (int)Count);
            }
        }
        
		/// <summary>
		/// Writes the bytes from Source's position to its end straight from the internal buffer
		/// without moving Source.Position; GetBuffer throws UnauthorizedAccessException when the
		/// MemoryStream was built over an array without a publicly visible buffer.
		/// </summary>
		public static void CopyTo(this System.IO.MemoryStream Source, System.IO.Stream Target)
		{
			Target.Write(Source.GetBuffer(), (int)Source.Position, (int)(Source.Length - Source.Position));
		}

		/// <summary>
		/// Copies the rest of Source into Target starting at Target's position. For a seekable
		/// Source, Target is lengthened to hold the data and Read fills Target's internal buffer in
		/// place; Target.Position is not moved. Example: Target at 10 with 50 bytes left in Source
		/// sets Target's length to 60 and fills bytes 10 to 59.
		/// </summary>
		public static void CopyTo(this System.IO.Stream Source, System.IO.MemoryStream Target)
		{
			if (Source.CanSeek)
			{
				int Position;
				int Length;

				Position = (int)Target.Position;
				Length = ((int)(Source.Length - Source.Position)) + Position;

				Target.SetLength(Length);

				while (Position < Length)
				{
					// GetBuffer is fetched on each pass; after SetLength it is at least Length
					// bytes, and Position tracks how far the fill has reached.
					Position += Source.Read(Target.GetBuffer(), Position, Length - Position);
				}
			}
			else
			{
				// The instance Stream.CopyTo is chosen here, since the compiler prefers instance
				// methods over these extension overloads.
				Source.CopyTo((System.IO.Stream)Target);
			}
		}
		
        /// <summary>
        /// Copies with a 32767-byte buffer through the double-buffered overload below; a zero
        /// ProgressInterval and a null Algorithm mean no progress reports and no hashing.
        /// </summary>
        public static void CopyTo(this System.IO.Stream Input, System.IO.Stream Output)
        {
			Input.CopyTo(Output, 32767, 0.00, string.Empty, null, null);
        }

        public static void CopyTo(this System.IO.Stream Input, System.IO.Stream Output, int BufferSize)
        {
			Input.CopyTo(Output, BufferSize, 0.00, string.Empty, null, null);
        }

        /// <summary>
        /// Copies at most Length bytes from Input's current position, BufferSize at a time, and
        /// stops early if Input runs out. Example: BufferSize 4096 and Length 10000 reads 4096,
        /// 4096, then 1808.
        /// </summary>
        public static void CopyToLength(this System.IO.Stream Input, System.IO.Stream Output, int BufferSize, long Length)
        {
        	int ChunkSize;
			byte[] Buffer;
			int Readed;
			
			Buffer = new byte[BufferSize];
        	
        	while (Length > 0)
        	{
        		ChunkSize = (int)Math.Min(Buffer.Length, Length);
        	
				Readed = Input.Read(Buffer, 0, ChunkSize);

				if (Readed <= 0)
				{
					break;
				}

				Output.Write(Buffer, 0, Readed);

				Length -= Readed;
        	}
        }

		/// <summary>
		/// Double-buffered copy: while one buffer is being written asynchronously, the next read
		/// fills the other. Each chunk can also be fed to Algorithm in copy order, and progress can
		/// be reported. Throws InvalidOperationException up front when Input can't read or Output
		/// can't write.
		/// </summary>
		public static void CopyTo(this System.IO.Stream Input, System.IO.Stream Output, int BufferSize, double ProgressInterval, string WorkerMessage, System.Security.Cryptography.HashAlgorithm Algorithm = null, IProgress<AsyncStatus> Progress = null)
		{
			if (Input.CanRead == false)
			{
				throw new InvalidOperationException("input must be open for reading");
			}
			
			if (Output.CanWrite == false)
			{
				throw new InvalidOperationException("output must be open for writing");
			}
			
			// Two buffers alternate by Index; Readed keeps the byte count for each buffer.
			var Buffers = new byte[][] { new byte[BufferSize], new byte[BufferSize] };
			
			var Readed = new int[] { 0, 0 };
			
			var Index = 0;
			
			var Current = (long)0;

			// A non-seekable Input leaves Total at zero.
			var Total = Input.CanSeek ? Input.Length : 0;
			
			DateTime Now;
			DateTime Prev;

			// Starting at MinValue makes the first loop pass report progress at once.
			Prev = DateTime.MinValue;

			// The first read starts before the loop, so each pass begins by collecting a finished
			// read.
			var ReadResult = Input.BeginRead(Buffers[Index], 0, Buffers[Index].Length, null, null);
			
			IAsyncResult WriteResult = null;
			
			// The loop runs until a read returns nothing or Progress.IsCancellationRequested
			// returns true.
			while (Progress.IsCancellationRequested() == false)
			{
				ReadResult.AsyncWaitHandle.WaitOne();
				
				Readed[Index] = Input.EndRead(ReadResult);
				
				// A zero-byte read means end of input.
				if (Readed[Index] == 0)
				{
					break;
				}
				
				// The previous write uses the other buffer; it must finish before the read started
				// below reuses that buffer, and before the next write, so writes reach Output in
				// order.
				if (WriteResult != null)
				{
					WriteResult.AsyncWaitHandle.WaitOne();
					
					Output.EndWrite(WriteResult);
				}

				if (Algorithm != null)
				{
					// Hashes the chunk before it is written; passing the same buffer as output
					// leaves its contents unchanged.
					Algorithm.TransformBlock(Buffers[Index], 0, Readed[Index], Buffers[Index], 0);
				}
				
				WriteResult = Output.BeginWrite(Buffers[Index], 0, Readed[Index], null, null);
				
				Current += Readed[Index];
				
				// Flips between buffers 0 and 1; the next read goes into the buffer whose write
				// has just been awaited.
				Index ^= 1;
				
				ReadResult = Input.BeginRead(Buffers[Index], 0, Buffers[Index].Length, null, null);

				Now = DateTime.UtcNow;
				
				if (WorkerMessage != null && ProgressInterval > 0.00)
				{
					// Reports Current / Total at most once per ProgressInterval seconds. Example:
					// with an interval of 0.5 and passes every 0.2 seconds, reports come on the
					// first pass and then about every third pass.
					if ((Now - Prev).TotalSeconds >= ProgressInterval)
					{
						Progress.Report((double)Current / Total, WorkerMessage);
						
						Prev = Now;
					}
				}
			}
			
			// Waits for the last write still in flight before flushing.
			if (WriteResult != null)
			{
				WriteResult.AsyncWaitHandle.WaitOne();
					
				Output.EndWrite(WriteResult);
			}
			
			Output.Flush();
			
			if (Algorithm != null)
			{
				// An empty final block completes the hash, after which Algorithm.Hash holds the
				// digest of all bytes copied.
				Algorithm.TransformFinalBlock(Buffers[0], 0, 0);
			}
		}
    }
}
