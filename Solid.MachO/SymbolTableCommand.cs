/*
 * Parses a symbol table load command into a big-endian SYM_TAB from its header bytes. ReadData
 * then copies the raw symbol entries and the string table from the file offsets that SYM_TAB
 * holds, and WriteData writes them back at those same offsets. Write rebuilds the header bytes
 * from the struct before the base class writes the command.
 */
using System.Runtime.InteropServices;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO;

public class SymbolTableCommand : LoadCommand
{
  #region Private Fields
  private SYM_TAB symbolTable;
  private byte[] tableData;
  private byte[] stringTableData;
  #endregion
  #region Public Constructors
  /// <summary>
  /// Converts a generic load command by copying it and parsing its header data.
  /// </summary>
  public SymbolTableCommand(LoadCommand command)
  {
    Copy(command);
    HeaderData.ReadFromArray(ReadHeader);
  }
  #endregion
  #region Public Methods
  public override void Read(BinaryReader reader)
  {
    base.Read(reader);
    HeaderData.ReadFromArray(ReadHeader);
  }
  public override void ReadData(BinaryReader reader)
  {
    // Saved so the reader is put back after the seeks below and the caller's position is
    // unchanged.
    var position = reader.BaseStream.Position;
    if (symbolTable.TableOffset > 0 &&
        symbolTable.TableEntries > 0)
    {
      // The size is computed as a long, and the checks below make sure the ReadBytes count fits in
      // an int and the table ends inside the stream.
      var tableSize = (long)symbolTable.TableEntries * Marshal.SizeOf(typeof(NLIST));
      if (tableSize > int.MaxValue ||
          (long)symbolTable.TableOffset + tableSize > reader.BaseStream.Length)
      {
        throw new InvalidDataException("Symbol table exceeds the file size");
      }
      reader.Seek(symbolTable.TableOffset, SeekOrigin.Begin);
      tableData = reader.ReadBytes((int)tableSize);
    }
    if (symbolTable.StringTableOffset > 0 &&
        symbolTable.StringTableSize > 0)
    {
      // Same bounds rule as the symbol entries, with the size taken straight from the header.
      if ((long)symbolTable.StringTableSize > int.MaxValue ||
          (long)symbolTable.StringTableOffset + (long)symbolTable.StringTableSize > reader.BaseStream.Length)
      {
        throw new InvalidDataException("String table exceeds the file size");
      }
      reader.Seek(symbolTable.StringTableOffset, SeekOrigin.Begin);
      stringTableData = reader.ReadBytes((int)symbolTable.StringTableSize);
    }
    reader.Seek(position, SeekOrigin.Begin);
  }
  #endregion
  #region Private Methods
  private void ReadHeader(BinaryReader reader)
  {
    symbolTable = reader.ReadStruct<SYM_TAB>(Endianness.BigEndian);
  }
  private void WriteHeader(BinaryWriter writer)
  {
    writer.WriteStruct(symbolTable, Endianness.BigEndian);
  }
  #endregion
  #region Public Methods
  public override void Write(BinaryWriter writer)
  {
    HeaderData = BinaryWriterExtensions.WriteToArray(WriteHeader);
    base.Write(writer);
  }
  /// <summary>
  /// Each table is written only when its offset and size are both nonzero, and the writer is left
  /// at the end of the last table written.
  /// </summary>
  public override void WriteData(BinaryWriter writer)
  {
    if (symbolTable.TableOffset > 0 &&
        symbolTable.TableEntries > 0)
    {
      writer.Seek(symbolTable.TableOffset, SeekOrigin.Begin);
      writer.Write(tableData);
    }
    if (symbolTable.StringTableOffset > 0 &&
        symbolTable.StringTableSize > 0)
    {
      writer.Seek(symbolTable.StringTableOffset, SeekOrigin.Begin);
      writer.Write(stringTableData);
    }
  }
  public override void Print()
  {
    StructurePrinter.Print(symbolTable);
  }
  #endregion
}
