/*
 * Describes a set of files cut into fixed-size pieces: names, sizes and attributes, per-piece
 * digests, optional masks, and the padding placed between file data. Padding is kept either as an
 * explicit list of ranges or, when that list is null, as a pad count after each file.
 * GenerateFileOffsets lays the files out with and without padding, and it must run before the
 * padding and range queries, which read PaddedOffset. IndexPadRanges clips pads to one piece, and
 * IndexFileRanges cuts each file's share of that piece around those pads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Solid.Common.Extensions;

namespace Solid.Common
{
  public class MetaFile
  {
    public MetaFile() { }

    /// <summary>
    /// Copies piece settings, files, masks and digests. Digest arrays are duplicated but mask
    /// BitArrays are shared, and file Location, the Padding list, InfoHash and InfoHashAlgorithm
    /// are not carried over.
    /// </summary>
    public MetaFile(MetaFile Meta)
    {
      Pieces.PieceLength = Meta.Pieces.PieceLength;
      Pieces.HashPadding = Meta.Pieces.HashPadding;

      if (Meta.Pieces.PieceHashAlgorithm != null)
        Pieces.PieceHashAlgorithm = string.Copy(Meta.Pieces.PieceHashAlgorithm);

      foreach (var File in Meta.Files)
        Files.Add(new FileContainer(File.Name, File.Length, File.Padding, File.ModifiedTime, File.Attributes, File.Link));

      foreach (var Mask in Meta.Masks)
        Masks.Add(Mask.Key, Mask.Value);

      foreach (var Digest in Meta.Pieces.Digests)
      {
        var DigestCopy = new byte[Digest.Length];
        System.Array.Copy(Digest, DigestCopy, Digest.Length);
        Pieces.Digests.Add(DigestCopy);
      }
    }

    [JsonProperty("algorithm", NullValueHandling = NullValueHandling.Ignore)]
    public string InfoHashAlgorithm;

    /// <summary>
    /// Order -2 puts the id ahead of the other properties in the output, written as lowercase hex.
    /// </summary>
    [JsonProperty(Order = -2, PropertyName = "id")]
    [JsonConverter(typeof(JsonBytesToHexConverter))]
    public byte[] InfoHash { get; private set; }

    /// <summary>
    /// Newtonsoft calls this by naming convention, leaving "masks" out when the dictionary is
    /// empty.
    /// </summary>
    public bool ShouldSerializeMasks()
    {
      return Masks.Count > 0;
    }

    /// <summary>
    /// Hashes the file list and then the pieces block, in that order, through JsonHashWriter using
    /// InfoHashAlgorithm or sha1. The files are rebuilt without Location, so locations don't affect
    /// the id; masks and the Padding list are not hashed.
    /// </summary>
    public void GenerateInfoHash()
    {
      var Serializer = new JsonSerializer();
      var Writer = new JsonHashWriter(InfoHashAlgorithm ?? "sha1");
      var FilesCopy = new List<FileContainer>(Files.Count);

      foreach (var File in Files)
        FilesCopy.Add(new FileContainer(File.Name, File.Length, File.Padding, File.ModifiedTime, File.Attributes, File.Link));

      Serializer.Serialize(Writer, FilesCopy);
      Serializer.Serialize(Writer, Pieces);

      Writer.Generate();
      InfoHash = Writer.Hash;
    }

    /// <summary>
    /// Assigns each file its unpadded start, padded start and padded length, accumulating both
    /// offsets in list order.
    /// </summary>
    public void GenerateFileOffsets()
    {
      long UnpaddedOffset = 0;
      long PaddedOffset = 0;

      if (Padding != null)
      {
        var PadRanges = Padding.OrderBy(o => o.Offset).ToList();

        foreach (var File in Files)
        {
          File.UnpaddedOffset = UnpaddedOffset;
          File.PaddedOffset = PaddedOffset;
          File.PaddedLength = File.Length;

          foreach (var Pad in PadRanges)
          {
            // The file's end bound here is one past its last byte, so a pad starting right after
            // the data counts as overlapping, and because PaddedLength grows, adjacent pads chain.
            // For a file at 0 with Length 100 and pads (100,28) and (128,10), 100 <= min(100,127)
            // adds 28, then 128 <= min(128,137) adds 10, giving 138.
            if (System.Math.Max(File.PaddedOffset, Pad.Offset) <= System.Math.Min(File.PaddedOffset + File.PaddedLength, Pad.Offset + Pad.Length - 1))
              File.PaddedLength += Pad.Length;
            else
            {
              // The pads are sorted, so once a non-touching pad starts after the file, no later
              // pad can touch it; pads lying before the file are skipped.
              if (File.PaddedOffset < Pad.Offset)
                break;
            }
          }

          PaddedOffset += File.PaddedLength;
          UnpaddedOffset += File.Length;
        }
      }
      else
      {
        foreach (var File in Files)
        {
          File.UnpaddedOffset = UnpaddedOffset;
          File.PaddedOffset = PaddedOffset;
          File.PaddedLength = File.Length + (File.Padding ?? 0);

          PaddedOffset += File.PaddedLength;
          UnpaddedOffset += File.Length;
        }
      }
    }

    public class PaddingContainer
    {
      public PaddingContainer() { }
      public PaddingContainer(long Offset, int Length)
      {
        this.Offset = Offset;
        this.Length = Length;
      }

      [JsonProperty("offset")]
      public long Offset { get; set; }

      [JsonProperty("size")]
      public int Length { get; set; }
    }

    public class PiecesContainer
    {
      [JsonProperty("algorithm", NullValueHandling = NullValueHandling.Ignore)]
      public string PieceHashAlgorithm;

      [JsonProperty("size")]
      public int PieceLength;

      [JsonProperty("hashPadding", NullValueHandling = NullValueHandling.Ignore)]
      public bool? HashPadding;

      [JsonProperty("digests")]
      public List<byte[]> Digests = new List<byte[]>();
    }

    public class FileContainer
    {
      public FileContainer() { }
      public FileContainer(string Name, long Length, int? Padding, long? ModifiedTime, AttributeFlag? Attributes, string Link)
      {
        this.Name = Name;
        this.Padding = Padding;
        this.Length = Length;
        this.ModifiedTime = ModifiedTime;
        this.Attributes = Attributes;
        this.Link = Link;
      }

      [JsonIgnore]
      public long UnpaddedOffset { get; set; }

      [JsonIgnore]
      public long PaddedOffset { get; set; }

      [JsonIgnore]
      public long PaddedLength { get; set; }

      [JsonProperty("name")]
      public string Name { get; set; }

      [JsonProperty("location", NullValueHandling = NullValueHandling.Ignore)]
      [JsonConverter(typeof(JsonUriConverter))]
      public System.Uri Location { get; set; }

      [JsonProperty("size")]
      public long Length { get; set; }

      [JsonProperty("pad", NullValueHandling = NullValueHandling.Ignore)]
      public int? Padding { get; set; }

      [JsonProperty("mtime", NullValueHandling = NullValueHandling.Ignore)]
      public long? ModifiedTime { get; set; }

      [JsonProperty("attr", NullValueHandling = NullValueHandling.Ignore)]
      public AttributeFlag? Attributes { get; set; }

      [JsonProperty("link", NullValueHandling = NullValueHandling.Ignore)]
      public string Link { get; set; }
    }

    [JsonProperty("files")]
    public List<FileContainer> Files = new List<FileContainer>();

    [JsonProperty("masks")]
    public Dictionary<string, BitArray> Masks = new Dictionary<string, BitArray>();

    [JsonProperty("pieces")]
    public PiecesContainer Pieces = new PiecesContainer();

    [JsonProperty("pad", NullValueHandling = NullValueHandling.Ignore)]
    public List<PaddingContainer> Padding;

    /// <summary>
    /// Not serialized. PieceSplit ends a piece once this many files have closed in it, and zero
    /// means no limit.
    /// </summary>
    [JsonIgnore]
    public int MaxFilesPerPiece { get; set; }

    [JsonIgnore]
    public int PieceLength { get => Pieces.PieceLength; set => Pieces.PieceLength = value; }

    [JsonIgnore]
    public string PieceHashAlgorithm { get => Pieces.PieceHashAlgorithm ?? "sha1"; set => Pieces.PieceHashAlgorithm = value; }

    public static System.Predicate<FileContainer> ByRelativePath(string Path)
    {
      return delegate (FileContainer File)
      {
        return string.Compare(File.Name, Path, true) == 0;
      };
    }

    /// <summary>
    /// Reads the named property of each file by reflection and matches it as a string against Mask,
    /// ignoring case. Property must name a public property of FileContainer, or GetProperty returns
    /// null and the call throws.
    /// </summary>
    public List<FileContainer> FilesFind(string Property, string Mask)
    {
      var List = new List<FileContainer>();

      foreach (var File in Files)
      {
        if ((File.GetType().GetProperty(Property).GetValue(File, null) as string).CompareWildcard(Mask, true))
          List.Add(File);
      }

      return List;
    }

    /// <summary>
    /// Maps a padded offset to a piece index; for example, offset 5000 with PieceLength 4096 gives
    /// 1. A PieceLength of zero or less gives 0.
    /// </summary>
    public int GetIndexByOffset(long Offset)
    {
      return PieceLength > 0 ? System.Convert.ToInt32(Offset / PieceLength) : 0;
    }

    public void StripLocations()
    {
      foreach (var File in Files)
        File.Location = null;
    }

    public void StripAttributes()
    {
      foreach (var File in Files)
        File.Attributes = null;
    }

    public void StripModifiedTimes()
    {
      foreach (var File in Files)
        File.ModifiedTime = null;
    }

    public void StripPadding()
    {
      Padding = null;
      foreach (var File in Files)
        File.Padding = null;
    }

    public void ZeroFilePadding()
    {
      foreach (var File in Files)
        File.Padding = 0;
    }

    public int PadLength(int Index)
    {
      var Length = 0;

      foreach (var Pad in IndexPadRanges(Index))
        Length += Pad.Item2;

      return Length;
    }

    /// <summary>
    /// Returns the explicit list when there is one; otherwise builds one range per padded file,
    /// starting right after its data, so file offsets must already be generated.
    /// </summary>
    List<PaddingContainer> PadRanges()
    {
      if (Padding != null)
        return Padding;

      var Ranges = new List<PaddingContainer>();

      foreach (var File in Files)
      {
        if (File.Padding.GetValueOrDefault() > 0)
          Ranges.Add(new PaddingContainer(File.PaddedOffset + File.Length, File.Padding.GetValueOrDefault()));
      }

      return Ranges;
    }

    /// <summary>
    /// Clips each pad to the piece's window and returns (absolute padded start, length) pairs in
    /// the order PadRanges gives them. With PieceLength 4096, piece 1 spans 4096..8191, so a
    /// 200-byte pad at 4000 yields (4096, 104).
    /// </summary>
    public List<System.Tuple<long, int>> IndexPadRanges(int Index)
    {
      long IndexOffset = (long)Index * PieceLength;
      long IndexEnd = IndexOffset + PieceLength - 1;

      var Ranges = new List<System.Tuple<long, int>>();
      foreach (var Pad in PadRanges())
      {
        var Start = System.Math.Max(Pad.Offset, IndexOffset);
        var End = System.Math.Min(Pad.Offset + Pad.Length - 1, IndexEnd);
        if (Start <= End)
          Ranges.Add(new System.Tuple<long, int>(Start, System.Convert.ToInt32(End - Start) + 1));
      }

      return Ranges;
    }

    /// <summary>
    /// Returns (padded offset, length, file) data segments for piece Index, formed by cutting each
    /// file's overlap with the window around the pad ranges.
    /// </summary>
    public List<System.Tuple<long, int, FileContainer>> IndexFileRanges(int Index)
    {
      var Ranges = IndexPadRanges(Index);

      long PieceOffset = (long)Index * PieceLength;
      long PieceEnd = PieceOffset + PieceLength - 1;

      var Retval = new List<System.Tuple<long, int, FileContainer>>();
      foreach (var File in Files)
      {
        // An empty file overlaps no window, so if it starts inside this piece it gets a
        // zero-length entry that keeps it listed.
        if (File.Length == 0 && File.PaddedOffset >= PieceOffset && File.PaddedOffset <= PieceEnd)
        {
          Retval.Add(new System.Tuple<long, int, FileContainer>(File.PaddedOffset, 0, File));
          continue;
        }

        var AddOffset = System.Math.Max(File.PaddedOffset, PieceOffset);
        var AddEnd = System.Math.Min(File.PaddedOffset + File.PaddedLength - 1, PieceEnd);
        if (AddOffset <= AddEnd)
        {
          foreach (var Range in Ranges)
          {
            var Start = System.Math.Max(Range.Item1, AddOffset);
            var End = System.Math.Min(Range.Item1 + Range.Item2 - 1, AddEnd);
            if (Start <= End)
            {
              // Emits the data before this pad, which may be zero bytes long, then resumes just
              // past the pad. For piece 0 of 4096, a file at 0 with PaddedLength 4096 and a pad at
              // 4000..4095 gives (0, 4000); AddOffset then becomes 4096, so no tail follows.
              Retval.Add(new System.Tuple<long, int, FileContainer>(AddOffset, System.Convert.ToInt32(Start - AddOffset), File));
              AddOffset = End + 1;
            }
          }

          if (AddOffset <= AddEnd)
            Retval.Add(new System.Tuple<long, int, FileContainer>(AddOffset, System.Convert.ToInt32(AddEnd - AddOffset) + 1, File));
        }
      }

      return Retval;
    }
  }
}
