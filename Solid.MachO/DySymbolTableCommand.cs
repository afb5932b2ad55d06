/*
 * Wraps a dynamic symbol table load command. The fixed header is parsed into a big-endian
 * DY_SYM_TAB structure, and the six tables it locates elsewhere in the stream are copied out as
 * raw bytes. The constructor or Read must fill symbolTable before ReadData runs. On output, Write
 * re-encodes the structure into HeaderData, and WriteData seeks to each recorded offset and puts
 * the saved bytes back.
 */
using System.Runtime.InteropServices;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO;

public class DySymbolTableCommand : LoadCommand
{
    /// <summary>
    /// Parsed copy of HeaderData. Its offset and count pairs decide which tables are read and
    /// written, and Write serializes it back, so edits here reach the output header.
    /// </summary>
    DY_SYM_TAB symbolTable;

    /// <summary>
    /// Raw table bytes. Each stays null when its offset or count is zero, and may be shorter than
    /// the header implies if the stream ended early.
    /// </summary>
    byte[]? tableContentsData;
    byte[]? moduleTableData;
    byte[]? externalReferencesData;
    byte[]? indirectData;
    byte[]? externalRelocationData;
    byte[]? localRelocationData;

    /// <summary>
    /// Initializes a new instance of the <see cref="DySymbolTableCommand"/> class.
    /// </summary>
    /// <param name="command">The command.</param>
    public DySymbolTableCommand(LoadCommand command)
    {
        Copy(command);

        // Read the command header
        HeaderData!.ReadFromArray(ReadHeader);
    }

    /// <summary>
    /// Re-parses the header after the base read, so symbolTable matches the HeaderData just loaded.
    /// </summary>
    public override void Read(BinaryReader reader)
    {
        base.Read(reader);

        // Read the command header
        HeaderData!.ReadFromArray(ReadHeader);
    }

    /// <summary>
    /// Offsets are measured from the start of the stream. The reader is returned to its starting
    /// position afterwards so load commands can go on being read in sequence.
    /// </summary>
    public override void ReadData(BinaryReader reader)
    {
        // Read started at the end of the structure, we need to start at the beginning of the data
        long pos = reader.BaseStream.Position;

        int elementSize = Marshal.SizeOf(typeof(NLIST));
        // table of contents and relocation entries are two 32-bit words, reference and indirect symbol entries one
        int pairSize = sizeof(uint) * 2;
        int indexSize = sizeof(uint);

        // A table is read only when both its offset and its entry count are nonzero. Counts are
        // widened to long before multiplying, so a count such as 0x40000000 pairs times 8 bytes
        // does not overflow int.
        if (symbolTable.TableContentsOffset > 0 && symbolTable.TableContentsEntries > 0)
        {
            reader.Seek(symbolTable.TableContentsOffset, SeekOrigin.Begin);
            tableContentsData = reader.ReadBytes(GetReadLength(reader, (long)symbolTable.TableContentsEntries * pairSize));
        }
        if (symbolTable.ModuleTableOffset > 0 && symbolTable.ModuleTableEntries > 0)
        {
            {
                reader.Seek(symbolTable.ModuleTableOffset, SeekOrigin.Begin);
                moduleTableData = reader.ReadBytes(GetReadLength(reader, (long)symbolTable.ModuleTableEntries * elementSize));
            }
        }
        if (symbolTable.ExternalReferencesOffset > 0 && symbolTable.ExternalReferencesEntries > 0)
        {
            reader.Seek(symbolTable.ExternalReferencesOffset, SeekOrigin.Begin);
            externalReferencesData = reader.ReadBytes(GetReadLength(reader, (long)symbolTable.ExternalReferencesEntries * indexSize));
        }
        if (symbolTable.IndirectOffset > 0 && symbolTable.IndirectEntries > 0)
        {
            reader.Seek(symbolTable.IndirectOffset, SeekOrigin.Begin);
            indirectData = reader.ReadBytes(GetReadLength(reader, (long)symbolTable.IndirectEntries * indexSize));
        }
        if (symbolTable.ExternalRelocationOffset > 0 && symbolTable.ExternalRelocationEntries > 0)
        {
            reader.Seek(symbolTable.ExternalRelocationOffset, SeekOrigin.Begin);
            externalRelocationData = reader.ReadBytes(GetReadLength(reader, (long)symbolTable.ExternalRelocationEntries * pairSize));
        }
        if (symbolTable.LocalRelocationOffset > 0 && symbolTable.LocalRelocationEntries > 0)
        {
            reader.Seek(symbolTable.LocalRelocationOffset, SeekOrigin.Begin);
            localRelocationData = reader.ReadBytes(GetReadLength(reader, (long)symbolTable.LocalRelocationEntries * pairSize));
        }

        // Seek to where we started
        reader.Seek(pos, SeekOrigin.Begin);
    }

    /// <summary>
    /// Clamps a requested length to the bytes left in the stream and to the largest array size,
    /// which also keeps the int cast in range. For example, a request of 800 bytes at position 600
    /// in a 1000-byte stream returns 400, and a position past the end returns 0.
    /// </summary>
    private static int GetReadLength(BinaryReader reader, long size)
    {
        long remaining = Math.Max(0, reader.BaseStream.Length - reader.BaseStream.Position);
        return (int)Math.Min(Math.Min(size, remaining), Array.MaxLength);
    }

    private void ReadHeader(BinaryReader reader) =>
        symbolTable = reader.ReadStruct<DY_SYM_TAB>(Endianness.Big);

    private void WriteHeader(BinaryWriter writer) =>
        writer.WriteStruct(symbolTable, Endianness.Big);

    /// <summary>
    /// Rebuilds HeaderData from symbolTable before the base writes it, so the written header
    /// reflects the current structure.
    /// </summary>
    public override void Write(BinaryWriter writer)
    {
        HeaderData = BinaryWriterExtensions.WriteToArray(WriteHeader);

        base.Write(writer);
    }

    /// <summary>
    /// Writes each saved table at its absolute offset under the same nonzero test as ReadData,
    /// exactly as read, so a table truncated on read stays truncated. The writer is left after the
    /// last table written.
    /// </summary>
    public override void WriteData(BinaryWriter writer)
    {
        if (symbolTable.TableContentsOffset > 0 && symbolTable.TableContentsEntries > 0)
        {
            writer.Seek(symbolTable.TableContentsOffset, SeekOrigin.Begin);
            writer.Write(tableContentsData!);
        }

        if (symbolTable.ModuleTableOffset > 0 && symbolTable.ModuleTableEntries > 0)
        {
            writer.Seek(symbolTable.ModuleTableOffset, SeekOrigin.Begin);
            writer.Write(moduleTableData!);
        }

        if (symbolTable.ExternalReferencesOffset > 0 && symbolTable.ExternalReferencesEntries > 0)
        {
            writer.Seek(symbolTable.ExternalReferencesOffset, SeekOrigin.Begin);
            writer.Write(externalReferencesData!);
        }

        if (symbolTable.IndirectOffset > 0 && symbolTable.IndirectEntries > 0)
        {
            writer.Seek(symbolTable.IndirectOffset, SeekOrigin.Begin);
            writer.Write(indirectData!);
        }

        if (symbolTable.ExternalRelocationOffset > 0 && symbolTable.ExternalRelocationEntries > 0)
        {
            writer.Seek(symbolTable.ExternalRelocationOffset, SeekOrigin.Begin);
            writer.Write(externalRelocationData!);
        }

        if (symbolTable.LocalRelocationOffset > 0 && symbolTable.LocalRelocationEntries > 0)
        {
            writer.Seek(symbolTable.LocalRelocationOffset, SeekOrigin.Begin);
            writer.Write(localRelocationData!);
        }
    }

    /// <summary>
    /// Prints the parsed header fields, not the table bytes.
    /// </summary>
    public override void Print() =>
        StructurePrinter.Print(symbolTable);
}
