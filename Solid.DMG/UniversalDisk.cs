/*
 * Reads and writes UDIF disk images. Load keeps the whole file in Source, reads the trailer from
 * its last bytes, parses the XML resource list the trailer points to, picks one partition and
 * reads it from the data fork, then builds an HfsVolume when that partition holds HFS+. SaveImage
 * writes that partition raw, and Sign and Save reuse Source and Header, so all three need Load
 * first. SaveNew instead serializes Volume into a fresh one-partition image: data fork, XML, then
 * the trailer with CRC-32 checksums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.Checksum;
using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.DMG
{
    /// <summary>
    /// Universal Disk Image Format (UDIF, .dmg): the data fork with the compressed partitions (blkx chunks),
    /// the XML resource list describing them, and the 512-byte "koly" trailer pointing at both.
    /// </summary>
    public partial class UniversalDisk
    {
        /// <summary>
        /// Set by Load or built by SaveNew; Sign and Save read it and rewrite its code signature
        /// fields.
        /// </summary>
        private UDIF_RESOURCE_FILE Header;
        private ResourceInfo Resources;
        private ResourceBlock HfsBlock;
        /// <summary>
        /// The whole loaded file, whose bytes up to the code limit Sign hashes and Save copies.
        /// </summary>
        private byte[] Source;

        /// <summary>
        /// Empty from the constructor until Load finds an HFS+ partition, and SaveNew writes
        /// whatever it holds.
        /// </summary>
        public HfsVolume Volume { get; private set; }

        public UniversalDisk()
        {
            Volume = new HfsVolume();
            Resources = new ResourceInfo();
        }

        public static bool IsValidExtension(string Path)
        {
            return string.Equals(System.IO.Path.GetExtension(Path), ".dmg", StringComparison.OrdinalIgnoreCase);
        }

        public static string GetIdentStringFromPath(string Path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(Path);
        }

        public void Load(string Path, bool RawPartitionOnly, IProgress<AsyncStatus> Progress = null)
        {
            Progress.Report("Loading image", new OrderedDictionary<string, object> { { "sourcePath", Path } });

            // the whole image is kept, so that Save can overwrite the source
            Source = File.ReadAllBytes(Path);

            using (var Reader = new BinaryReader(new MemoryStream(Source, false)))
            {
                // The trailer fills the last Marshal.SizeOf(Header) bytes of the file and is read
                // big-endian.
                Reader.Seek(-Marshal.SizeOf(Header), SeekOrigin.End);
                Header = Reader.ReadStruct<UDIF_RESOURCE_FILE>(Endianness.Big);

                if (Header.Signature != UDIF_CONSTANTS.SIGNATURE)
                {
                    throw new InvalidDataException("Invalid signature for disk image");
                }

                Resources = new ResourceInfo(Source.AsSpan((int)Header.XMLOffset, (int)Header.XMLLength).ToArray());

                // A block whose name contains "Apple_HFS" wins; otherwise the block with the most
                // sectors is taken, so blocks of 64 and 2048 sectors give the 2048 one; with no
                // blocks at all, Load throws.
                HfsBlock = Resources.Blocks.FirstOrDefault(B => B.Name.Contains("Apple_HFS"))
                    ?? Resources.Blocks.OrderByDescending(B => B.Table.SectorCount).FirstOrDefault()
                    ?? throw new InvalidDataException("No partition in disk image");

                Progress.Report("Reading partition", new OrderedDictionary<string, object> { { "name", HfsBlock.Name } });

                Reader.Seek((long)Header.DataForkOffset, SeekOrigin.Begin);
                // The partition is read with the reader placed at the start of the data fork.
                HfsBlock.Read(Reader);
            }

            // only an HFS+ partition is read as a volume; other partitions can still be saved raw or signed
            var Image = HfsBlock.Image.GetBuffer();

            // An HFS+ volume holds 'H' and '+' at bytes 1024 and 1025, and the length test keeps
            // both indexes inside the image; RawPartitionOnly skips parsing altogether.
            if (!RawPartitionOnly && HfsBlock.Image.Length > 1026 && Image[1024] == 'H' && Image[1025] == '+')
            {
                Volume = new HfsVolume(new BinaryReader(HfsBlock.Image), Progress);
            }
        }

        public void SaveImage(string TargetPath, IProgress<AsyncStatus> Progress = null)
        {
            Progress.Report("Saving partition", new OrderedDictionary<string, object> { { "targetPath", TargetPath } });

            // Needs Load first, because HfsBlock is only set there.
            HfsBlock.Save(TargetPath);
        }

        public void SaveNew(string TargetPath, bool SaveHfs, IProgress<AsyncStatus> Progress = null)
        {
            using (var VolumeStream = new MemoryStream())
            {
                // The whole volume is built in memory, since its CRC and sector count go into the
                // partition table.
                Volume.Write(new BinaryWriter(VolumeStream), Progress);

                if (SaveHfs)
                {
                    // The optional raw copy sits beside the target, so "out.dmg" gives "out.hfs".
                    File.WriteAllBytes(Path.ChangeExtension(TargetPath, ".hfs"), VolumeStream.ToArray());
                }

                Progress.Report("Compressing image", new OrderedDictionary<string, object> { { "targetPath", TargetPath } });

                var VolumeCrc = new Crc32();
                // Only Length bytes count, because GetBuffer can return an array longer than the
                // data.
                VolumeCrc.Update(new ArraySegment<byte>(VolumeStream.GetBuffer(), 0, (int)VolumeStream.Length));

                var Block = new ResourceBlock() { Name = "disk image (Apple_HFS : 0)", ID = 0 };
                // Sectors are 512 bytes, so 1,048,576 bytes give 2048 sectors, and a remainder
                // under 512 bytes is not counted.
                Block.Table.SectorCount = (ulong)VolumeStream.Length / 512;
                Block.Table.Checksum.Data[0] = (uint)VolumeCrc.Value;

                using (var FileStream = File.Create(TargetPath))
                {
                    // Every byte written through Output also feeds its CRC, which becomes the data
                    // fork checksum.
                    var Output = new CrcCalculatorStream(FileStream);

                    VolumeStream.Seek(0, SeekOrigin.Begin);
                    Block.WriteEntry(Output, VolumeStream);
                    Block.WriteFinal();

                    Header = new UDIF_RESOURCE_FILE();
                    // The data fork starts at offset 0 of the new file, so its length is the
                    // position after the chunks.
                    Header.DataForkLength = (ulong)FileStream.Position;
                    Header.DataForkChecksum = CreateChecksum((uint)Output.Crc);

                    Resources = new ResourceInfo();
                    Resources.Blocks.Add(Block);
                    Resources.Serialize();

                    // The XML list follows the data fork directly, and its length is measured from
                    // what was written.
                    Header.XMLOffset = (ulong)FileStream.Position;
                    Resources.Save(FileStream);
                    Header.XMLLength = (ulong)FileStream.Position - Header.XMLOffset;

                    // the master checksum is the CRC-32 of the partition checksums
                    var MasterCrc = new Crc32();
                    // The partition CRC is byte-swapped before BitConverter turns it into bytes,
                    // so on a little-endian machine the master CRC runs over its big-endian bytes.
                    MasterCrc.Update(BitConverter.GetBytes(Endian.Swap(Block.Table.Checksum.Data[0])));

                    Header.Signature = UDIF_CONSTANTS.SIGNATURE;
                    Header.Version = 4;
                    Header.HeaderSize = (uint)Marshal.SizeOf(Header);
                    Header.Flags = (uint)UDIF_FLAGS.Flattened;
                    Header.SegmentNumber = 1;
                    Header.SegmentCount = 1;
                    // A new Guid is split into four uints, so each saved image gets its own
                    // segment ID.
                    var ID = Guid.NewGuid().ToUInt32Array();
                    Header.SegmentID = new UDIF_ID() { Data1 = ID[0], Data2 = ID[1], Data3 = ID[2], Data4 = ID[3] };
                    Header.Checksum = CreateChecksum((uint)MasterCrc.Value);
                    Header.ImageVariant = UDIF_CONSTANTS.DEVICE_IMAGE_TYPE;
                    Header.SectorCount = Block.Table.SectorCount;

                    // The trailer goes last, after the XML, which is where Load looks for it.
                    FileStream.WriteStruct(Header, Endianness.Big);
                }
            }
        }

        /// <summary>
        /// Only the first of the 32 words holds the CRC, and the rest stay zero.
        /// </summary>
        private static UDIF_CHECKSUM CreateChecksum(uint Crc)
        {
            var Checksum = new UDIF_CHECKSUM() { Type = 2, Size = 32, Data = new uint[32] };
            Checksum.Data[0] = Crc;
            return Checksum;
        }
    }
}
