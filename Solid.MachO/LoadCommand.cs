/*
 * Models one Mach-O load command as its fixed LOAD_COMMAND header plus the raw bytes that follow
 * it, optionally with a separate payload located elsewhere in the file. Read takes the header and
 * its trailing bytes; ReadData then decodes an offset and size from the start of those bytes and
 * fetches the payload. Write regenerates the header bytes from Offset and Data and fixes up the
 * size, and WriteData puts the payload back at its absolute offset.
 */
namespace Solid.MachO;

using System;
using System.IO;
using System.Runtime.InteropServices;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;

// Mach-O Load command class
public class LoadCommand
{
    public LOAD_COMMAND Header;
    /// <summary>
    /// Computed from the marshalled struct layout and used both to check and to rebuild
    /// Header.Size.
    /// </summary>
    public static int HeaderSize
    {
        get
        {
            return Marshal.SizeOf(typeof(LOAD_COMMAND));
        }
    }
    /// <summary>
    /// Everything after the header up to Header.Size; ReadData treats its first two 32-bit words as
    /// the payload offset and size.
    /// </summary>
    public byte[]? HeaderData;
    
    public uint Offset;
    public byte[]? Data; // Counterpart (Load command-specific data)

public LoadCommand()
    {

    }

    /// <summary>
    /// Copies field by field; the byte arrays are assigned by reference, so both commands share the
    /// same HeaderData and Data.
    /// </summary>
    public virtual void Copy(LoadCommand command)
    {
        Header = command.Header;
        HeaderData = command.HeaderData;
        Offset = command.Offset;
        Data = command.Data;
    }

    public virtual void Read(BinaryReader reader)
    {
        Header = reader.ReadStruct<LOAD_COMMAND>();

        // A size below the header size would give a negative trailing length, so such a command is
        // rejected here.
        if (Header.Size < HeaderSize)
        {
            throw new InvalidDataException("Load command size " + Header.Size + " is smaller than the load command header");
        }

        // Trailing length is Header.Size minus the header, e.g. 24 bytes declared minus the header
        // size, clamped to what remains in the stream.
        HeaderData = reader.ReadBytes(ClampToRemaining(reader, (long)Header.Size - HeaderSize));
    }

    private static int ClampToRemaining(BinaryReader reader, long length)
    {
        long remaining = Math.Max(reader.BaseStream.Length - reader.BaseStream.Position, 0L);
        return (int)Math.Min(Math.Min(length, remaining), int.MaxValue);
    }

    public virtual void ReadData(BinaryReader reader)
    {
        uint size = 0;

        HeaderData.ReadFromArray(headerReader =>
        {           
            Offset = headerReader.ReadUInt32();
            size = headerReader.ReadUInt32();
        });

        // A zero offset or zero size means no payload, so Data is left unchanged.
        if ((Offset > 0) && (size > 0))
        {
            reader.Peek(() =>            
            {
                reader.Seek((long)Offset, SeekOrigin.Begin);
                Data = reader.ReadBytes(ClampToRemaining(reader, size));
            });
        }
    }

    /// <summary>
    /// When Data is set, HeaderData is replaced by just Offset and the payload length, dropping any
    /// other trailing bytes, and Header.Size is then recomputed from the header size plus
    /// HeaderData.Length.
    /// </summary>
    public virtual void Write(BinaryWriter writer)
    {
        if (Data != null)
        {
            var size = (uint)Data.Length;
            HeaderData = BinaryWriterExtensions.WriteToArray(headerWriter =>
            {
                headerWriter.Write(Offset);
                headerWriter.Write(size);
            });
        }

        Header.Size = (uint)(HeaderSize + HeaderData.Length);

        writer.WriteStruct(Header);
        writer.Write(HeaderData);
    }

    /// <summary>
    /// Seeks to an absolute position, so the writer's position afterwards follows the payload
    /// rather than the header sequence.
    /// </summary>
    public virtual void WriteData(BinaryWriter writer)
    {
        if (Data != null)
        {
            writer.Seek((long)Offset, SeekOrigin.Begin);
            writer.Write(Data);
        }
    }

    public virtual void Print()
    {
        StructurePrinter.Print(Header);
    }

    /// <summary>
    /// True for exactly eleven command types, all of which have payloads in the link-edit data;
    /// every other type returns false.
    /// </summary>
    public bool IsLinkeditCommand()
    {
        switch (Header.Type)
		{
            case LOAD_COMMAND_TYPE.FUNCTION_STARTS:
            case LOAD_COMMAND_TYPE.DATA_IN_CODE:
            case LOAD_COMMAND_TYPE.DYLD_EXPORT_TRIE:
            case LOAD_COMMAND_TYPE.DYLD_CHAINED_FIXUPS:
            case LOAD_COMMAND_TYPE.CODE_SIGNATURE:
            case LOAD_COMMAND_TYPE.SYM_TAB:
            case LOAD_COMMAND_TYPE.DY_SYM_TAB:
            case LOAD_COMMAND_TYPE.DYLD_INFO:
            case LOAD_COMMAND_TYPE.DYLD_INFO_ONLY:
            case LOAD_COMMAND_TYPE.SEGMENT_SPLIT_INFO:
            case LOAD_COMMAND_TYPE.LINKER_OPTIMIZATION_HINT:
                return true;
            default:
                return false;
		}

    }

}
