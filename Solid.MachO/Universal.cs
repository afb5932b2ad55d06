/*
 * Loads a Mach-O file into one MachO per architecture and writes it back. Load splits a fat file
 * using the arch table after its 8-byte header, keeping each table entry in 64-bit form whatever
 * the header's width, and keeps a thin file as one slice. Save lays the re-saved slices out again
 * at aligned offsets. Signing and verification go to every slice, while the cdhash and designated
 * requirement come from the first slice alone. Load must run, through the path constructor or
 * directly, before anything uses Slices.
 */
using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;

using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Signing;

namespace Solid.MachO
{
    /// <summary>
    /// A Mach-O file: a thin image, or a universal (fat) file of several images. Signing signs every image.
    /// </summary>
    public class Universal
    {
        public const uint FAT_MAGIC = 0xcafebabe;
        public const uint FAT_MAGIC_64 = 0xcafebabf;

        public List<MachO> Slices = new List<MachO>();

        /// <summary>
        /// Passed to every MachO that Load builds.
        /// </summary>
        private readonly CodeSignBlob.GetSpecialHashDelegate getSpecialHash;
        private FAT_HEADER fatHeader;
        private List<FAT_ARCH_64> archs = new List<FAT_ARCH_64>();
        /// <summary>
        /// Decides whether Save writes a fat header or just the single slice.
        /// </summary>
        private bool isFat;

        public Universal()
        {
        }

        public Universal(string path, CodeSignBlob.GetSpecialHashDelegate getSpecialHash)
        {
            this.getSpecialHash = getSpecialHash;
            Load(path);
        }

        // The identifier codesign gives a standalone file: its name without extension
        public static string GetTitleFromPath(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        // Fat magic, and few enough architectures that it is not a Java class file (same magic)
        public static bool IsFat(byte[] header)
        {
            var magic = BinaryPrimitives.ReadUInt32BigEndian(header);
            return (magic == FAT_MAGIC || magic == FAT_MAGIC_64) && BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)) < 30;
        }

        public void Load(string path, IProgress<AsyncStatus> progress = null)
        {
            progress?.Report("Loading Mach-O", new Dictionary<string, object> { { "path", path } });

            var data = File.ReadAllBytes(path);
            Slices.Clear();
            archs.Clear();

            // Files shorter than 8 bytes are treated as thin.
            isFat = data.Length >= 8 && IsFat(data);
            if (!isFat)
            {
                Slices.Add(new MachO(data, getSpecialHash));
                return;
            }

            fatHeader = data.Take(8).ToArray().ToStruct<FAT_HEADER>();
            var is64 = fatHeader.Magic == FAT_MAGIC_64;
            // Each arch entry is 20 bytes in the 32-bit table and 32 bytes in the 64-bit one.
            var archSize = is64 ? 32 : 20;
            for (var i = 0; i < fatHeader.ArchCount; i++)
            {
                var bytes = data.Skip(8 + i * archSize).Take(archSize).ToArray();
                FAT_ARCH_64 arch;
                if (is64)
                {
                    arch = bytes.ToStruct<FAT_ARCH_64>();
                }
                else
                {
                    var arch32 = bytes.ToStruct<FAT_ARCH>();
                    // Widened so the rest of the class handles one entry type; Save narrows it
                    // again for a 32-bit table.
                    arch = new FAT_ARCH_64 { CpuType = arch32.CpuType, CpuSubType = arch32.CpuSubType, Offset = arch32.Offset, Size = arch32.Size, Align = arch32.Align };
                }
                archs.Add(arch);
                Slices.Add(new MachO(data.Skip((int)arch.Offset).Take((int)arch.Size).ToArray(), getSpecialHash));
            }
        }

        public void Sign(string identifier, AsymmetricSigner signer, byte[] entitlements)
        {
            foreach (var slice in Slices)
            {
                slice.Sign(identifier, signer, entitlements);
            }
        }

        public void Sign(string identifier, string title, X509Certificate2Collection certificates, Uri timestampUri, byte[] entitlements, IProgress<AsyncStatus> progress = null)
        {
            progress?.Report("Signing Mach-O", new Dictionary<string, object> { { "identifier", identifier ?? title }, { "slices", Slices.Count }, { "entitlements", entitlements != null } });

            // With no certificates the signer is null. Otherwise the first certificate with a
            // private key signs, and First throws if there is none.
            var signer = certificates == null ? null : new LocalKeyStoreSigner(certificates.Cast<X509Certificate2>().First(c => c.HasPrivateKey), certificates) { TimestampUri = timestampUri };

            Sign(identifier ?? title, signer, entitlements);
        }

        public void Save(string path, IProgress<AsyncStatus> progress = null)
        {
            progress?.Report("Saving Mach-O", new Dictionary<string, object> { { "path", path } });

            if (!isFat)
            {
                // A thin file is written back as its single slice's saved bytes, with no header.
                File.WriteAllBytes(path, Slices[0].Save());
                return;
            }

            var is64 = fatHeader.Magic == FAT_MAGIC_64;
            // Layout uses the size of each slice as saved now, not as loaded.
            var slices = Slices.Select(s => s.Save()).ToList();

            using (var stream = new MemoryStream())
            {
                // Slices start after the header and the arch table. Example: two 32-bit entries
                // end at 8 + 2 * 20 = 48. With Align 14 the alignment is 16384, so the first slice
                // goes at (48 + 16383) & ~16383 = 16384. A 100000-byte slice then ends at 116384,
                // which places the next slice at 131072.
                ulong offset = (ulong)(8 + archs.Count * (is64 ? 32 : 20));
                for (var i = 0; i < archs.Count; i++)
                {
                    var alignment = 1UL << (int)archs[i].Align;
                    var arch = archs[i];
                    arch.Offset = (offset + alignment - 1) & ~(alignment - 1);
                    arch.Size = (ulong)slices[i].Length;
                    archs[i] = arch;
                    offset = arch.Offset + arch.Size;
                }

                stream.WriteStruct(fatHeader);
                foreach (var arch in archs)
                {
                    if (is64)
                        stream.WriteStruct(arch);
                    else
                        stream.WriteStruct(new FAT_ARCH { CpuType = arch.CpuType, CpuSubType = arch.CpuSubType, Offset = (uint)arch.Offset, Size = (uint)arch.Size, Align = arch.Align });
                }
                for (var i = 0; i < archs.Count; i++)
                {
                    // SetLength fills the gap up to the aligned offset with zero bytes.
                    stream.SetLength((long)archs[i].Offset);
                    stream.Position = (long)archs[i].Offset;
                    stream.Write(slices[i], 0, slices[i].Length);
                }

                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        public void Verify()
        {
            foreach (var slice in Slices)
            {
                slice.Verify();
            }
        }

        public byte[] GetCdHash()
        {
            // A universal file's cdhash and requirement are taken from its first architecture.
            return Slices[0].GetCdHash();
        }

        public string GetDesignatedRequirement()
        {
            return Slices[0].GetDesignatedRequirement();
        }
    }
}
