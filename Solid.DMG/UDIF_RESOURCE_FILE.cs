/*
 * Packed 512-byte layout; with no CharSet given, the default ANSI marshalling makes each char in
 * the reserved arrays one byte, and the total depends on that.
 */
using System.Runtime.InteropServices;

using Solid.Common;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UDIF_RESOURCE_FILE
    {

        /// <summary>
        /// Only Signature carries the big-endian attribute; no other field here is marked.
        /// </summary>
        [Endian(Endianness.BigEndian)]
        public uint Signature;

        public uint Version;

        public uint HeaderSize;

        public uint Flags;

        public ulong RunningDataForkOffset;
        public ulong DataForkOffset;
        public ulong DataForkLength;

        public ulong ResourceForkOffset;
        public ulong ResourceForkLength;

        public uint SegmentNumber;
        public uint SegmentCount;
        public UDIF_ID SegmentID;

        public UDIF_CHECKSUM DataForkChecksum;

        public ulong XMLOffset;
        public ulong XMLLength;

        /// <summary>
        /// Starts at offset 232, after SegmentID (64–79), DataForkChecksum (80–215) and the XML
        /// pair; CodeSignatureOffset follows at 296.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] Reserved1;

        public ulong CodeSignatureOffset;
        public ulong CodeSignatureLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
        public char[] Reserved2;

        /// <summary>
        /// Starts at offset 352; SectorCount at 492 leaves 12 reserved bytes to reach 512.
        /// </summary>
        public UDIF_CHECKSUM Checksum;

        public uint ImageVariant;

        public ulong SectorCount;
        public uint Reserved3;
        public uint Reserved4;
        public uint Reserved5;

    }

}
