/*
 * Reads and writes a container blob that holds child blobs, each paired with an index entry of a
 * type and an offset. Reading lets the base class load the header and payload into Data, then
 * ReadBlobs parses a big-endian count, the index table and each child from that payload. Writing
 * goes the other way: WriteBlobs builds Data from the children, recomputing every offset, and the
 * base class writes it. The blobs and indexes lists run in parallel, so each change to one must be
 * made to the other.
 */
using System.Runtime.InteropServices;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO;

public class SuperBlob : Blob
{
  #region Public Structures
  public struct Index
  {
    public uint Type;
    public uint Offset;
  }
  #endregion
  #region Public Fields
  public uint Count;
  #endregion
  #region Public Properties
  /// <summary>
  /// Each index entry is two uints, so two children give 2 * 8 = 16 bytes.
  /// </summary>
  public uint IndexesSize => (uint)(blobs.Count * (Marshal.SizeOf(typeof(uint)) * 2));
  #endregion
  #region Internal Fields
  internal List<Blob> blobs = [];
  internal List<Index> indexes = [];
  #endregion
  #region Public Constructors
  public SuperBlob()
  {
  }
  public SuperBlob(uint magic) : base(magic)
  {
  }
  /// <summary>
  /// Copies the generic blob's fields and parses its payload in place, turning an already read blob
  /// into a container.
  /// </summary>
  public SuperBlob(Blob b)
  {
    Copy(b);
    if (Data == null)
    {
      return;
    }
    Data.ReadFromArray(ReadBlobs);
  }
  #endregion
  #region Public Methods
  /// <summary>
  /// The Offset stays zero here because WriteBlobs computes all offsets when writing.
  /// </summary>
  public void Add(Blob b, uint type = 0)
  {
    blobs.Add(b);
    indexes.Add(new Index
    {
      Type = type
    });
  }
  /// <summary>
  /// Replaces only the first child whose magic and type both match; otherwise it appends.
  /// </summary>
  public void Set(Blob b, uint type)
  {
    if (b == null)
    {
      return;
    }
    for (var i = 0; i < blobs.Count && i < indexes.Count; i++)
    {
      if (blobs[i].Magic == b.Magic && indexes[i].Type == type)
      {
        blobs[i] = b;
        return;
      }
    }
    Add(b, type);
  }
  public Blob Find(uint magic, uint type)
  {
    for (var i = 0; i < blobs.Count && i < indexes.Count; i++)
    {
      if (blobs[i].Magic == magic && indexes[i].Type == type)
      {
        return blobs[i];
      }
    }
    return null;
  }
  /// <summary>
  /// Matches the found blob by reference to get its position, then converts it there.
  /// </summary>
  public T Find<T>(uint magic, uint type) where T : Blob, new()
  {
    var blob = Find(magic, type);
    for (var i = 0; blob != null && i < blobs.Count; i++)
    {
      if (blobs[i] == blob)
      {
        return FindByIndex<T>(i);
      }
    }
    return null;
  }
  public T FindByIndex<T>(int index) where T : Blob, new()
  {
    if (index >= blobs.Count)
    {
      return null;
    }
    var blob = blobs[index];
    if (blob is T t)
    {
      return t;
    }
    // Builds T through a constructor that takes the generic Blob, and stores it back so later
    // lookups return the typed instance.
    blobs[index] = (T)Activator.CreateInstance(typeof(T), blob);
    return (T)blobs[index];
  }
  public Blob GetOrCreateBlob(uint magic, uint type)
  {
    var blob = Find(magic, type);
    if (blob == null)
    {
      blob = new(magic);
      Add(blob, type);
    }
    return blob;
  }
  public override void Read(BinaryReader reader)
  {
    // Clearing first keeps a second Read from appending to children from an earlier one.
    blobs.Clear();
    indexes.Clear();
    base.Read(reader);
    if (Data == null)
    {
      return;
    }
    Data.ReadFromArray(ReadBlobs);
  }
  public void Remove(uint magic, uint type)
  {
    for (var i = 0; i < blobs.Count && i < indexes.Count; i++)
    {
      if (blobs[i].Magic == magic && indexes[i].Type == type)
      {
        blobs.RemoveAt(i);
        indexes.RemoveAt(i);
        return;
      }
    }
  }
  #endregion
  #region Private Methods
  private void ReadBlobs(BinaryReader reader)
  {
    Count = reader.ReadUInt32BE();
    var remaining = reader.BaseStream.Length - reader.BaseStream.Position;
    // Each index entry needs 8 bytes, so a count larger than the remaining bytes divided by 8
    // cannot be valid.
    if (Count > remaining / (Marshal.SizeOf(typeof(uint)) * 2))
    {
      throw new InvalidDataException("Blob count exceeds the available data");
    }
    for (var i = 0; i < Count; i++)
    {
      indexes.Add(new()
      {
        Type = reader.ReadUInt32BE(),
        Offset = reader.ReadUInt32BE()
      });
    }
    foreach (var index in indexes)
    {
      // Offsets count from the start of the container, header included, while this reader covers
      // only the payload after the header, so HeaderSize is subtracted.
      if (index.Offset < HeaderSize ||
          index.Offset - HeaderSize >= reader.BaseStream.Length)
      {
        throw new InvalidDataException("Blob offset is outside the available data");
      }
      reader.Seek(index.Offset - HeaderSize, SeekOrigin.Begin);
      var blob = new Blob();
      blob.Read(reader);
      blobs.Add(blob);
    }
  }
  #endregion
  #region Public Methods
  public override uint Calculate()
  {
    // The total is the header, the count field, the index table and every child's own length,
    // which is the same layout WriteBlobs produces.
    uint length = HeaderSize;
    length += (uint)Marshal.SizeOf(typeof(uint)) + IndexesSize;
    foreach (var blob in blobs)
    {
      length += blob.Calculate();
    }
    return length;
  }
  public override void Write(BinaryWriter writer)
  {
    Data = BinaryWriterExtensions.WriteToArray(WriteBlobs);
    base.Write(writer);
  }
  #endregion
  #region Private Methods
  private void WriteBlobs(BinaryWriter writer)
  {
    // The first child starts after the header, the index table and the count; with two children
    // that is HeaderSize + 16 + 4.
    uint offset = HeaderSize + IndexesSize;
    writer.WriteUInt32BE((uint)blobs.Count);
    offset += (uint)Marshal.SizeOf(typeof(uint));
    uint undefined = uint.MaxValue;
    for (var i = 0; i < blobs.Count; i++)
    {
      if (i >= indexes.Count)
      {
        throw new ArgumentNullException("Missing index for blob");
      }
      var type = indexes[i].Type;
      // The first child with type zero keeps zero; later ones get AlternateCodeDirectory, then
      // AlternateCodeDirectory + 1, and so on.
      if (type == 0)
      {
        if (undefined == uint.MaxValue)
        {
          undefined = (uint)CodeSignSlotType.AlternateCodeDirectory;
        }
        else
        {
          type = undefined;
          undefined++;
        }
      }
      writer.WriteUInt32BE(type);
      writer.WriteUInt32BE(offset);
      // This only stays correct if each child's Calculate equals the bytes its Write produces,
      // since the children are written in the same order below.
      offset += blobs[i].Calculate();
    }
    foreach (var blob in blobs)
    {
      blob.Write(writer);
    }
  }
  #endregion
}
