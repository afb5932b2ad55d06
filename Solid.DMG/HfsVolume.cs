/*
 * Reads and writes an HFS+ volume image and extracts its files to disk. Read loads the primary
 * header at offset 1024 and checks the backup header near the end. It then reads the allocation
 * map and the extents, catalog and attributes B-trees, each through a ForkReader over its fork in
 * the shared volume stream. Write lays out file data, the three trees and the allocation map
 * through ForkWriters that share one allocation map, then fills in the header and writes it near
 * both ends. SaveAll and SaveFile read file contents through the stream kept by Read.
 */
using Solid.Common;
using Solid.Common.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Solid.DMG
{
  public class HfsVolume
  {
    private HFSPLUS_VOLUME_HEADER Header;
    private HFSPLUS_VOLUME_HEADER BackupHeader;
    private readonly AllocationFile AllocationFile;
    private ExtentBTree ExtentTree;
    private AttributesBTree AttributesTree;
    private CatalogBTree CatalogTree;
    /// <summary>
    /// Set only by Read and used later by SaveFile, so extraction needs a volume that was read from
    /// a stream that is still open.
    /// </summary>
    private Stream VolumeStream;

    /// <summary>
    /// Builds a fresh header with current dates and an eight-slot descriptor array for each of the
    /// five special forks, together with an empty map and empty trees.
    /// </summary>
    public HfsVolume()
    {
      Header = new HFSPLUS_VOLUME_HEADER();
      Header.Signature = HFSPLUS_CONSTANTS.SIGNATURE;
      Header.Version = HFSPLUS_CONSTANTS.VERSION;
      Header.Attributes = HFSPLUS_VOLUME_ATTRIBUTES.VolumeUnmounted | HFSPLUS_VOLUME_ATTRIBUTES.UnusedNodesZeroFilled;
      Header.BlockSize = HFSPLUS_CONSTANTS.BLOCK_SIZE;
      Header.LastMountedVersion = HFSPLUS_CONSTANTS.LAST_MOUNTED_VERSION;
      Header.DataClumpSize = HFSPLUS_CONSTANTS.DATA_CLUMP_SIZE;
      Header.ResourceClumpSize = HFSPLUS_CONSTANTS.RESOURCE_CLUMP_SIZE;
      Header.CreateDate = ToHfsPlusTime(DateTime.UtcNow);
      Header.CheckedDate = ToHfsPlusTime(DateTime.UtcNow);
      Header.ModifyDate = ToHfsPlusTime(DateTime.UtcNow);
      Header.WriteCount = 1;
      Header.EncodingsBitmap = 0x1;
      Header.AllocationFile.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];
      Header.ExtentsFile.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];
      Header.CatalogFile.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];
      Header.AttributesFile.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];
      Header.StartupFile.Extents.Descriptors = new HFSPLUS_EXTENT_DESCRIPTOR[8];
      AllocationFile = new AllocationFile();
      ExtentTree = new ExtentBTree();
      AttributesTree = new AttributesBTree();
      CatalogTree = new CatalogBTree();
    }

    public HfsVolume(BinaryReader Reader, IProgress<AsyncStatus> Progress = null) : this()
    {
      Read(Reader, Progress);
    }

    public string Name
    {
      get => CatalogTree.RootFolderName;
      set => CatalogTree.RootFolderName = value;
    }

    public ulong Size
    {
      // The map holds one bit per allocation block, so 1000 bits with 4096-byte blocks gives
      // 4,096,000 bytes.
      get => (ulong)AllocationFile.Map.Length * Header.BlockSize;
    }

    public DateTime CreationDate
    {
      get => FromHfsPlusTime(Header.CreateDate);
    }

    public CatalogBTree Catalog => CatalogTree;

    /// <summary>
    /// HFS+ times count seconds from 1904-01-01 UTC; for example, 3600 becomes 1904-01-01 01:00:00.
    /// </summary>
    public static DateTime FromHfsPlusTime(uint HfsPlusTime)
    {
      var BaseTime = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return BaseTime.AddSeconds(HfsPlusTime);
    }

    public static uint ToHfsPlusTime(DateTime Time)
    {
      var BaseTime = new DateTime(1904, 1, 1, 0, 0, 0);
      // Rounds the elapsed seconds to the nearest whole number before narrowing to uint, so one
      // minute past the base time gives 60.
      return (uint)Convert.ToInt64((Time - BaseTime).TotalSeconds);
    }

    public static string ReadHfsUnicodeString(BinaryReader Reader)
    {
      var Length = Reader.ReadUInt16BE();
      return Reader.ReadStringUnicodeBE(Length);
    }

    public static void WriteHfsUnicodeString(BinaryWriter Writer, string String)
    {
      // The prefix is String.Length, which is the count of UTF-16 code units, narrowed to ushort.
      Writer.WriteUInt16BE((ushort)String.Length);
      Writer.WriteStringUnicodeBE(String);
    }

    private int GetCurrentBlock(Stream Stream)
    {
      // Integer division rounds down, so positions 12288 and 12300 with 4096-byte blocks both give
      // block 3.
      return (int)(Stream.Position / Header.BlockSize);
    }

    /// <summary>
    /// Resolves Name under Base and throws if the full path falls outside Base, so a name such as
    /// "../x" is rejected. The prefix gets a trailing separator so that a base of /out does not
    /// accept /outside/x.
    /// </summary>
    private static string CombineWithinDirectory(DirectoryInfo Base, string Name)
    {
      var BasePath = Path.GetFullPath(Base.FullName);
      var Combined = Path.GetFullPath(Path.Combine(BasePath, Name));
      var Prefix = Path.EndsInDirectorySeparator(BasePath) ? BasePath : BasePath + Path.DirectorySeparatorChar;
      if (!Combined.StartsWith(Prefix, StringComparison.Ordinal))
        throw new InvalidDataException("Entry name resolves outside the target directory: " + Name);
      return Combined;
    }

    public void Read(BinaryReader Reader, IProgress<AsyncStatus> Progress = null)
    {
      VolumeStream = Reader.BaseStream;
      Reader.Seek(1024, SeekOrigin.Begin);
      Header = Reader.ReadStruct<HFSPLUS_VOLUME_HEADER>(Endianness.Big);
      StructurePrinter.Print(Header);
      if (Header.Signature != HFSPLUS_CONSTANTS.SIGNATURE) throw new InvalidDataException("Invalid signature for hfs volume");

      // The backup header sits its own size plus 512 bytes before the end. A bad signature there
      // is only traced, while a bad primary signature throws.
      Reader.Seek(-Marshal.SizeOf(BackupHeader) - 512, SeekOrigin.End);
      BackupHeader = Reader.ReadStruct<HFSPLUS_VOLUME_HEADER>(Endianness.Big);
      if (BackupHeader.Signature != HFSPLUS_CONSTANTS.SIGNATURE) System.Diagnostics.Trace.WriteLine("Invalid signature for backup hfs volume");

      Progress.Report("Reading allocation map");
      // Disposing the BinaryReader disposes only the ForkReader, which does not override Dispose,
      // so VolumeStream stays open for the next fork and for SaveFile.
      using (var ForkStream = new ForkReader(VolumeStream, Header.BlockSize, Header.AllocationFile))
      using (var AllocationMapReader = new BinaryReader(ForkStream))
      {
        AllocationFile.Read(AllocationMapReader);
        System.Diagnostics.Trace.WriteLine("Allocation Map:");
        System.Diagnostics.Trace.Indent();
        AllocationFile.Print((int)Header.TotalBlocks);
        System.Diagnostics.Trace.Unindent();
      }

      Progress.Report("Reading extents tree");
      using (var ForkStream = new ForkReader(VolumeStream, Header.BlockSize, Header.ExtentsFile))
      {
        ExtentTree = new ExtentBTree();
        using (var ExtentReader = new BinaryReader(ForkStream))
        {
          ExtentTree.Read(ExtentReader);
        }
      }

      Progress.Report("Reading catalog tree");
      using (var ForkStream = new ForkReader(VolumeStream, Header.BlockSize, Header.CatalogFile))
      {
        CatalogTree = new CatalogBTree();
        using (var CatalogReader = new BinaryReader(ForkStream))
        {
          CatalogTree.Read(CatalogReader);
        }

      }

      Progress.Report("Reading attributes tree");
      using (var ForkStream = new ForkReader(VolumeStream, Header.BlockSize, Header.AttributesFile))
      {
        AttributesTree = new AttributesBTree();
        using (var AttributesReader = new BinaryReader(ForkStream))
        {
          AttributesTree.Read(AttributesReader);
        }
      }
      Catalog.Print();
    }

    public void Write(BinaryWriter Writer, IProgress<AsyncStatus> Progress = null)
    {
      int StartBlock = 0;
      int NextAllocationHint = 0;
      Catalog.Print();
      // Writes the header now to reserve its place; it is rewritten with the final counts and fork
      // data once everything else is laid out.
      Writer.Seek(1024, SeekOrigin.Begin);
      Writer.WriteStruct(Header, Endianness.Big);
      StructurePrinter.Print(Header);
      Writer.WriteAlign(Header.BlockSize);

      // Block 0 is marked used before any fork is written, so no fork starts there. This also
      // keeps StartBlock 0 free to mean an empty descriptor slot in ForkWriter.
      AllocationFile.Map.Length = 1;
      AllocationFile.Map[0] = true;

      Progress.Report("Writing catalog files");
      // Files go first so that each file's DataFork is set before the catalog tree is serialized.
      // Each file uses the constructor that starts at the stream's current block, with the block
      // size as its clump size.
      foreach (var File in CatalogTree.Files)
      {
        using (var ForkStream = new ForkWriter(Writer.BaseStream, AllocationFile.Map, Header.BlockSize, Header.BlockSize))
        {
          File.Write(ForkStream);
          ForkStream.Align();
          File.Header.DataFork = ForkStream.Data;
        }
      }

      Progress.Report("Writing catalog tree");
      // Each tree starts at the block where the previous fork's aligned output ended, and its fork
      // data is stored in the header afterwards.
      StartBlock = GetCurrentBlock(Writer.BaseStream);
      using (var ForkStream = new ForkWriter(Writer.BaseStream, AllocationFile.Map, Header.BlockSize, (uint)StartBlock, HFSPLUS_CONSTANTS.BTREE_CLUMP_SIZE))
      {
        var ForkWriter = new BinaryWriter(ForkStream);
        CatalogTree.Write(ForkWriter);
        ForkStream.Align();
        Header.CatalogFile = ForkStream.Data;
      }

      Progress.Report("Writing extents tree");
      StartBlock = GetCurrentBlock(Writer.BaseStream);
      using (var ForkStream = new ForkWriter(Writer.BaseStream, AllocationFile.Map, Header.BlockSize, (uint)StartBlock, HFSPLUS_CONSTANTS.BTREE_CLUMP_SIZE))
      {
        var ForkWriter = new BinaryWriter(ForkStream);
        ExtentTree.Write(ForkWriter);
        ForkStream.Align();
        Header.ExtentsFile = ForkStream.Data;
      }

      Progress.Report("Writing attributes tree");
      StartBlock = GetCurrentBlock(Writer.BaseStream);
      using (var ForkStream = new ForkWriter(Writer.BaseStream, AllocationFile.Map, Header.BlockSize, (uint)StartBlock, HFSPLUS_CONSTANTS.BTREE_CLUMP_SIZE))
      {
        var ForkWriter = new BinaryWriter(ForkStream);
        AttributesTree.Write(ForkWriter);
        ForkStream.Align();
        Header.AttributesFile = ForkStream.Data;
      }

      Progress.Report("Writing allocation map");
      StartBlock = GetCurrentBlock(Writer.BaseStream);
      // Counts the blocks needed to hold the map itself; with 4096-byte blocks, a map whose byte
      // length aligns up to 16384 needs 4 blocks.
      var BlockCount = (int)(AllocationFile.Map.GetByteLength().Align(Header.BlockSize) / Header.BlockSize);
      AllocationFile.Map.Length += BlockCount + 1; // existing size, plus blocks calculated, plus one for the header
      NextAllocationHint = StartBlock + BlockCount; // the next allocation hint, to prevent allocating into the header area
      AllocationFile.SetBlocksUsed(StartBlock, NextAllocationHint); // mark the blocks between start and last as used, as well as the header location

      // we need to align/fill the rest of the alloc map here, so the last block has an extra value
      AllocationFile.Map.Align(8);
      // The final bit covers the last block, where the backup header is written at the end of
      // Write.
      AllocationFile.Map[AllocationFile.Map.Length - 1] = true;

      using (var ForkStream = new ForkWriter(Writer.BaseStream, AllocationFile.Map, Header.BlockSize, (uint)StartBlock, Header.BlockSize))
      {
        System.Diagnostics.Trace.WriteLine("Allocation Map:");
        System.Diagnostics.Trace.Indent();
        AllocationFile.Map.Print();
        System.Diagnostics.Trace.Unindent();

        var AllocationMapWriter = new BinaryWriter(ForkStream);
        AllocationFile.Write(AllocationMapWriter);
        ForkStream.Align();
        Header.AllocationFile = ForkStream.Data;
      }
      Writer.WriteAlign((uint)(AllocationFile.Map.Length * Header.BlockSize));

      Progress.Report("Writing backup header");
      Header.FileCount = (uint)CatalogTree.Files.Count;
      // FolderCount is one less than the catalog's folder count, and FreeBlocks is the number of
      // clear bits in the map.
      Header.FolderCount = (uint)CatalogTree.Folders.Count - 1;
      Header.NextCatalogID = CatalogTree.NextCatalogID;
      Header.TotalBlocks = (uint)AllocationFile.Map.Length;
      Header.FreeBlocks = (uint)(AllocationFile.Map.Length - AllocationFile.Map.GetCardinality());
      Header.NextAllocationHint = (uint)NextAllocationHint;

      // Slots 6 and 7 get the first two 32-bit words of a new random Guid, so each written image
      // gets fresh values there.
      var FinderInfo = Guid.NewGuid().ToUInt32Array();
      Header.FinderInfo = new uint[8];
      Header.FinderInfo[6] = FinderInfo[0];
      Header.FinderInfo[7] = FinderInfo[1];

      // Rewrites the primary header with its final fields. It then pads the end to a block
      // boundary and steps back the header size plus 512 bytes to write the same header as the
      // backup, at the spot where Read looks for it.
      Writer.Seek(1024, SeekOrigin.Begin);
      Writer.WriteStruct(Header, Endianness.Big);
      StructurePrinter.Print(Header);
      Writer.Seek(0, SeekOrigin.End);
      Writer.WriteAlign(Header.BlockSize);
      Writer.Seek((Marshal.SizeOf(Header) + 512) * -1, SeekOrigin.Current);
      Writer.WriteStruct(Header, Endianness.Big);
      Writer.Seek(0, SeekOrigin.End);
    }

    public void SaveTo(string TargetPath, IProgress<AsyncStatus> Progress = null)
    {
      // FileMode.Create truncates an existing file before the image is written.
      using (var FileStream = File.Open(TargetPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
      using (var Writer = new BinaryWriter(FileStream))
      {
        Write(Writer, Progress);
      }
    }

    public void SaveAll(string TargetPath, IProgress<AsyncStatus> Progress = null)
    {
      SaveNode(new DirectoryInfo(TargetPath), Catalog.Root, Progress);
    }

    public void SaveFile(DirectoryInfo Target, CatalogFile File, IProgress<AsyncStatus> Progress = null)
    {
      if (!Target.Exists) Target.Create();
      using (var ReadStream = new ForkReader(VolumeStream, Header.BlockSize, File.Header.DataFork))
      {
        // KeyName goes through CombineWithinDirectory, so a file name cannot place its output
        // outside Target.
        var TargetFile = new FileInfo(CombineWithinDirectory(Target, File.KeyName));

        Progress.Report("Writing file", new OrderedDictionary<string, object>()
        {
          { "sourcePath", File.RelativePath },
          { "targetPath", Target.FullName },
        });

        // Keeps the mode's file-type bits under mask 0xF000 and compares them with SymbolicLink. A
        // link gets no attribute sync and no regular file is written for it.
        if ((File.Header.Permissions.FileMode & (HFSPLUS_FILEMODE_FLAGS)0xF000) == HFSPLUS_FILEMODE_FLAGS.SymbolicLink)
        {
          // symbolic link: the data fork holds the target path
          using var LinkReader = new StreamReader(ReadStream);
          System.IO.File.CreateSymbolicLink(TargetFile.FullName, LinkReader.ReadToEnd());
          return;
        }

        using (var WriteStream = System.IO.File.Create(TargetFile.FullName))
        {
          ReadStream.CopyTo(WriteStream);
        }

        File.SyncAttributesToFileSystem(TargetFile);
      }
    }

    public void SaveNode(DirectoryInfo Target, CatalogFileOrFolder Node, IProgress<AsyncStatus> Progress = null)
    {
      foreach (var Child in Node.Children)
      {
        if (Child is CatalogFolder Folder)
        {
          // A private data folder is skipped together with all of its contents.
          if (!Folder.IsPrivateData && !Folder.IsPrivateDirectoryData)
          {
            var TargetDirectory = new DirectoryInfo(CombineWithinDirectory(Target, Folder.KeyName));
            if (!TargetDirectory.Exists) TargetDirectory.Create();
            SaveNode(TargetDirectory, Folder, Progress);
            // Syncing after the recursion applies the folder's attributes once its children have
            // been created inside it.
            Folder.SyncAttributesToFileSystem(TargetDirectory);
          }
        }
        else if (Child is CatalogFile File)
        {
          SaveFile(Target, File, Progress);
        }
      }
    }
  }
}
