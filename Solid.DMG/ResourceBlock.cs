/*
 * Holds one block table from a disk image's resource fork and converts it between three forms: the
 * big-endian table bytes stored under a plist key, the decoded sector image in memory, and the
 * chunk list built while writing a new image. Deserialize sets Name, ID, Attributes and Data, and
 * the Data setter parses the table and appends its chunk entries. Read then uses those chunks to
 * expand the compressed source into Image. WriteEntry, WriteIgnore and WriteFinal append chunk
 * entries, and the Data getter writes them back out together with derived table totals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    public class ResourceBlock
    {
        public string               Name;
        public uint                 Attributes;
        public int                  ID;
        /// <summary>
        /// Table header; the Data getter overwrites its chunk count and DecompressSectorCount on
        /// every read.
        /// </summary>
        public BLKX_TABLE           Table;
        /// <summary>
        /// Decoded image bytes, laid out at sector offsets; only set by Read, so Save needs Read to
        /// have run first.
        /// </summary>
        public MemoryStream         Image;
        /// <summary>
        /// Chunk entries in sector order; WriteEntry and WriteFinal take each new entry's start
        /// from the last entry here.
        /// </summary>
        public List< BLKX_CHUNK_ENTRY  >    Chunks;

        /// <summary>
        /// Encoded form of Table plus Chunks, as stored in the plist "Data" value.
        /// </summary>
        public byte[] Data
        {
            get
            {
                using ( MemoryStream Stream = new MemoryStream() )
                using ( BinaryWriter Writer = new BinaryWriter( Stream ) )
                {
                    // Keeps the header count equal to the number of entries that follow it, since
                    // the setter reads exactly that many.
                    Table.NumberOfBlockChunks = ( uint )Chunks.Count;

                    uint Sectors = 0;
                
                    foreach( var Chunk in Chunks )
                    {
                        Sectors += ( uint )Chunk.SectorCount;
                    }

                    // Caps the value at 2048; for example, chunks of 4096 and 100 sectors sum to
                    // 4196, giving 2048.
                    Table.DecompressSectorCount = Math.Min( Sectors, 2048 );

                    // The table header is written first, followed by one entry per chunk in list
                    // order, all big-endian.
                    Writer.WriteStruct< BLKX_TABLE >( Table, Common.Endianness.Big );
                    
                    foreach( var Chunk in Chunks )
                    {
                        Writer.WriteStruct< BLKX_CHUNK_ENTRY >( Chunk, Common.Endianness.Big );
                    }

                    return Stream.ToArray();
                }
            }
            set
            {
                using( MemoryStream Stream = new MemoryStream( value ) )
                using( BinaryReader Reader = new BinaryReader( Stream ) )
                {
                    // Parsing appends to Chunks without clearing it first, so the setter expects
                    // an empty list, as the constructors leave it.
                    Table = Reader.ReadStruct< BLKX_TABLE >( Common.Endianness.Big );
                    
                    // Rejects input whose first field is not the same fixed signature the
                    // constructor writes.
                    if( Table.Signature != 0x6D697368 )
                    {
                        throw new InvalidDataException( "Blkx table signature incorrect" );
                    }

                    for( int i = 0; i < Table.NumberOfBlockChunks; i++ )
                    {
                        BLKX_CHUNK_ENTRY Chunk = Reader.ReadStruct< BLKX_CHUNK_ENTRY >( Common.Endianness.Big );
                        
                        Chunks.Add( Chunk );
                    }
                }
            }
        }

        /// <summary>
        /// Defaults for a new table that will be filled by WriteEntry; Checksum.Data gets 32 zeroed
        /// words.
        /// </summary>
        public ResourceBlock()
        {
            Chunks          = new List< BLKX_CHUNK_ENTRY >();
            Attributes      = 0x50;
            Table           = new BLKX_TABLE();
            Table.Signature = 0x6D697368;
            Table.Version   = 1;
            Table.Checksum.Type       = 2;
            Table.Checksum.Size       = 32;
            Table.Checksum.Data       = new UInt32[ 32 ];
        }

        /// <summary>
        /// Builds a block from one plist dictionary from the "blkx" array.
        /// </summary>
        public ResourceBlock( Dictionary< string, object > Dict ): this()
        {
            Deserialize( Dict );
        }

        /// <summary>
        /// The name is written under both "Name" and "CFName". Attributes are written as "0x" plus
        /// four hex digits, e.g. 0x50 becomes "0x0050", which Deserialize reads back.
        /// </summary>
        public Dictionary< string, object > Serialize()
        {
            return new Dictionary< string, object >()
            {
                { "Attributes", String.Format( "0x{0:X4}", Attributes ) },
                { "CFName", this.Name },
                { "Data", this.Data },
                { "ID", this.ID.ToString() },
                { "Name", this.Name },
            };
        }

        /// <summary>
        /// Unknown keys are ignored; if both "Name" and "CFName" appear, whichever is enumerated
        /// last sets Name.
        /// </summary>
        public void Deserialize( Dictionary< string, object > Dict )
        {
            foreach( KeyValuePair< string, object > Pair in Dict )
            {
                if( Pair.Key == "Name" )
                {
                    this.Name = Pair.Value.ToString();
                }
                else if( Pair.Key == "CFName" )
                {
                    this.Name = Pair.Value.ToString();
                }
                else if( Pair.Key == "Attributes" )
                {
                    string AttributesHex = Pair.Value.ToString();
                    // Drops the first two characters, taken to be the "0x" prefix, and parses the
                    // rest as hex: "0x0050" becomes "0050", which is 80.
                    this.Attributes  = System.Convert.ToUInt32( AttributesHex.Substring( 2, AttributesHex.Length - 2 ), 16 );
                }
                else if( Pair.Key == "ID" )
                {
                    this.ID = System.Convert.ToInt32( Pair.Value.ToString() );
                }
                else if( Pair.Key == "Data" )
                {
                    this.Data = ( byte[] )Pair.Value;
                }
            }
        }

        /// <summary>
        /// Writes the whole decoded image to a new file, then puts Image back at the position it
        /// had before.
        /// </summary>
        public void Save( String TargetPath )
        {
            Int64 Position = this.Image.Position;

            using( FileStream FS = File.Create( TargetPath ) )
            {
                this.Image.Seek( 0, SeekOrigin.Begin );
                this.Image.CopyTo( FS );
            }

            this.Image.Seek( Position, SeekOrigin.Begin );
        }

        public void Print()
        {
            Trace.WriteLine( "Attributes: 0x"  + String.Format( "{0:X4}", this.Attributes ) );
            Trace.WriteLine( "Name: " + this.Name );
            Trace.WriteLine( "ID: "   + this.ID.ToString() );
            Trace.WriteLine( "Data:" );
            
            Trace.Indent();
            
            StructurePrinter.Print< UDIF_CHECKSUM >( this.Table.Checksum );
            
            // Shows only the first checksum word.
            Trace.WriteLine( "Checksum: 0x" + String.Format( "{0:X4}", this.Table.Checksum.Data[ 0 ] ) );
            
            StructurePrinter.Print< BLKX_TABLE >( this.Table );
            
            foreach( var Entry in this.Chunks )
            {
                Trace.Indent();
                StructurePrinter.Print< BLKX_CHUNK_ENTRY >( Entry );
                Trace.Unindent();
            }

            Trace.Unindent();
        }

        /// <summary>
        /// Decodes every chunk into a fresh Image, using Table.DataOffset plus each chunk's
        /// CompressedOffset as the position in Reader's stream. On return, Image is rewound and
        /// Reader is back where it started.
        /// </summary>
        public void Read( BinaryReader Reader )
        {
            Int64 StartPosition = Reader.BaseStream.Position;
            long  TotalSectors = 0;

            foreach( BLKX_CHUNK_ENTRY Chunk in this.Chunks )
            {
                // Both checks keep the total byte size within int, so the MemoryStream capacity
                // cast below cannot overflow: the limit is int.MaxValue / 512 = 4194303 sectors.
                if( Chunk.SectorCount > int.MaxValue / 512 )
                {
                    throw new InvalidDataException( "Blkx sector count too large" );
                }

                TotalSectors += ( long )Chunk.SectorCount;

                if( TotalSectors > int.MaxValue / 512 )
                {
                    throw new InvalidDataException( "Blkx sector count too large" );
                }
            }

            this.Image = new MemoryStream( ( int )( TotalSectors * 512L ) );

            foreach( BLKX_CHUNK_ENTRY Chunk in this.Chunks )
            {
                // Only these types write into Image, so only they must lie within the summed
                // sector range; other types are not range-checked.
                bool HasData = Chunk.EntryType == BLKX_CHUNK_TYPE.ZEROFILL ||
                               Chunk.EntryType == BLKX_CHUNK_TYPE.RAW      ||
                               Chunk.EntryType == BLKX_CHUNK_TYPE.ADC      ||
                               Chunk.EntryType == BLKX_CHUNK_TYPE.ZLIB     ||
                               Chunk.EntryType == BLKX_CHUNK_TYPE.BZIP2;

                // Written as a subtraction rather than SectorNumber + SectorCount, so a huge count
                // cannot wrap around and pass the check.
                if( HasData && ( Chunk.SectorNumber > ( ulong )TotalSectors || Chunk.SectorCount > ( ulong )TotalSectors - Chunk.SectorNumber ) )
                {
                    throw new InvalidDataException( "Blkx chunk outside of image" );
                }

                long  ChunkLength = ( long )Chunk.SectorCount * 512L;
                Int64 ImageOffset = ( int )Chunk.SectorNumber * 512L;
                
                this.Image.Seek( ImageOffset, SeekOrigin.Begin );
                
                // An offset of zero leaves Reader where it is, so such a chunk is read from the
                // current stream position.
                if( Chunk.CompressedOffset > 0 )
                {
                    Reader.Seek( ( long )( Table.DataOffset + Chunk.CompressedOffset ), SeekOrigin.Begin );
                }

                switch( Chunk.EntryType )
                {
                    case BLKX_CHUNK_TYPE.ZEROFILL:
                    {
                        this.Image.Fill( 0, ( uint )( Chunk.SectorCount * 512 ) );
                        
                        break;
                    }
                    case BLKX_CHUNK_TYPE.RAW:
                    {
                        // A raw chunk's stored bytes are copied as they are, so they may not
                        // exceed the chunk's decoded size.
                        if( Chunk.CompressedLength > ( ulong )ChunkLength )
                        {
                            throw new InvalidDataException( "Blkx raw chunk length too large" );
                        }

                        Reader.BaseStream.CopyToLength( this.Image, 8192, ( long )Chunk.CompressedLength );

                        break;
                    }
                    case BLKX_CHUNK_TYPE.ADC:
                    {
                        // LimitedStream restricts each decompressor to this chunk's compressed
                        // bytes. CopyLimited then stops at the chunk's decoded size.
                        using( Common.IO.LimitedStream Stream = new Common.IO.LimitedStream( Reader.BaseStream, ( long )Chunk.CompressedLength ) )
                        {
                            ADCInputStream AdcInputStream = new ADCInputStream( Stream );
                            CopyLimited( AdcInputStream, this.Image, ChunkLength );
                        }
                        
                        break;
                    }
                    
                    case BLKX_CHUNK_TYPE.ZLIB:
                    {
                        using( Common.IO.LimitedStream Stream = new Common.IO.LimitedStream( Reader.BaseStream, ( long )Chunk.CompressedLength ) )
                        {
                            InflaterInputStream ZlibInputStream = new InflaterInputStream( Stream );
                            CopyLimited( ZlibInputStream, this.Image, ChunkLength );
                        }

                        break;
                    }

                    case BLKX_CHUNK_TYPE.BZIP2:
                    {
                        using( Common.IO.LimitedStream Stream = new Common.IO.LimitedStream( Reader.BaseStream, ( long )Chunk.CompressedLength ) )
                        {
                            BZip2InputStream Bzip2InputStream = new BZip2InputStream( Stream );
                            CopyLimited( Bzip2InputStream, this.Image, ChunkLength );
                        }

                        break;
                    }
                    // The end marker carries no data; types with no case here, such as IGNORE, are
                    // skipped the same way.
                    case BLKX_CHUNK_TYPE.FINAL:
                    {
                        break;
                    }
                }
            }

            // Rewinds Image for callers and restores Reader so that Read does not disturb the
            // caller's position.
            this.Image.Seek( 0, SeekOrigin.Begin );
            Reader.Seek( StartPosition, SeekOrigin.Begin );
        }

        /// <summary>
        /// Copies until Limit bytes are written or Source ends. Each read asks for at most what
        /// remains: with Limit 1000, a single 1000-byte read is requested.
        /// </summary>
        private static void CopyLimited( Stream Source, Stream Destination, long Limit )
        {
            byte[] Buffer = new byte[ 8192 ];
            int    Count;

            while( Limit > 0 && ( Count = Source.Read( Buffer, 0, ( int )Math.Min( Buffer.Length, Limit ) ) ) > 0 )
            {
                Destination.Write( Buffer, 0, Count );
                Limit -= Count;
            }
        }

        /// <summary>
        /// Splits Input from its current position to its end into chunks of at most
        /// MAX_CHUNK_UNCOMPRESSED_SIZE bytes, writing each to Output. Input must be seekable,
        /// because a chunk is reread when it is stored raw.
        /// </summary>
        public void WriteEntry( Stream Output, Stream Input )
        {
            BLKX_CHUNK_ENTRY Chunk;
            MemoryStream     Buffer     = new MemoryStream();

            try
            {
                // Offsets are counted from Output's position at entry; each chunk's offset is the
                // previous offset plus its length.
                UInt64 CompressedOffset = ( UInt64 )Output.Position;
                
                while( Input.Position < Input.Length )
                {
                    UInt64 ChunkLength = Math.Min( ( UInt64 )( Input.Length - Input.Position ), HFSPLUS_CONSTANTS.MAX_CHUNK_UNCOMPRESSED_SIZE );
                    Chunk = new BLKX_CHUNK_ENTRY();
                    Chunk.CompressedOffset = CompressedOffset;

                    Buffer.Seek( 0, SeekOrigin.Begin );
                    Buffer.SetLength( 0 );

                    Deflater         Compressor = new Deflater( Deflater.BEST_COMPRESSION );
                    using( DeflaterOutputStream Stream = new DeflaterOutputStream( Buffer, Compressor ) )
                    {
                        // Disposing the deflater then finishes the compressed data without closing
                        // Buffer, which is read afterwards.
                        Stream.IsStreamOwner = false;
                        Input.CopyToLength( Stream, 8192, ( long )ChunkLength );
                    }

                    Buffer.Flush();
                    
                    // If compression made the data larger, the chunk is stored raw: Input is
                    // stepped back by ChunkLength and the original bytes are copied instead.
                    if( Buffer.Length > ( Int64 )ChunkLength )
                    {
                        Chunk.EntryType = BLKX_CHUNK_TYPE.RAW;
                        Input.Seek( Input.Position - ( long )ChunkLength, SeekOrigin.Begin );
                        Input.CopyToLength( Output, 8192, ( long )ChunkLength );
                    }
                    else
                    {
                        Chunk.EntryType = BLKX_CHUNK_TYPE.ZLIB;
                        Buffer.Seek( 0, SeekOrigin.Begin );
                        Buffer.CopyTo( Output );
                    }

                    // The length is taken from how far Output advanced, so it matches whichever of
                    // the raw or compressed bytes was written.
                    Chunk.CompressedLength = ( UInt64 )Output.Position - CompressedOffset;

                    // The first chunk in an empty list keeps the default sector number 0; later
                    // chunks start where the last one ended.
                    if( this.Chunks.Count > 0 )
                    {
                        BLKX_CHUNK_ENTRY Last = this.Chunks.Last();
                        Chunk.SectorNumber = Last.SectorNumber + Last.SectorCount;
                    }

                    // Rounds down to whole sectors but never below one: 1000 bytes gives 1 sector,
                    // and 100 bytes gives 0, raised to 1.
                    Chunk.SectorCount  = Math.Max( ChunkLength / 512, 1 );
                    
                    this.Chunks.Add( Chunk );

                    CompressedOffset = CompressedOffset + Chunk.CompressedLength;
                }
            }
            finally
            {
                if( Buffer != null )
                {
                    Buffer.Dispose();
                }
            }
        }

        /// <summary>
        /// Appends an IGNORE entry spanning Table.SectorCount sectors; its SectorNumber stays at
        /// the default 0.
        /// </summary>
        public void WriteIgnore( UInt64 CompressedOffset )
        {
            BLKX_CHUNK_ENTRY Chunk;

            Chunk = new BLKX_CHUNK_ENTRY();
            Chunk.EntryType = BLKX_CHUNK_TYPE.IGNORE;
            Chunk.SectorCount = Table.SectorCount;
            Chunk.CompressedOffset = CompressedOffset;
            Chunks.Add( Chunk );
        }

        /// <summary>
        /// Appends the zero-length end marker, placed right after the last chunk's sectors and
        /// compressed bytes, or at zero when the list is empty.
        /// </summary>
        public void WriteFinal()
        {
            BLKX_CHUNK_ENTRY Chunk;

            Chunk = new BLKX_CHUNK_ENTRY();
            Chunk.EntryType = BLKX_CHUNK_TYPE.FINAL;
            
            if( this.Chunks.Count > 0 )
            {
                BLKX_CHUNK_ENTRY Last = this.Chunks.Last();
                Chunk.SectorNumber     = Last.SectorNumber + Last.SectorCount;
                Chunk.CompressedOffset = Last.CompressedOffset + Last.CompressedLength;
            }

            Chunks.Add( Chunk );
        }
    }
}
