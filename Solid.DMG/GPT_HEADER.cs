/*
 * Packed GPT header: the fields through PartitionsCRC fill 92 bytes, and the 92-byte Reserved
 * array brings the marshalled size to 184.
 */
using System.Runtime.InteropServices;

using Solid.Common;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GPT_HEADER
    {

        /// <summary>
        /// Only Signature carries the big-endian attribute; no other field here is marked.
        /// </summary>
        [Endian(Endianness.BigEndian)]
        public ulong Signature;

        public uint Revision;
        public uint HeaderSize;
        public uint HeaderCRC;
        public uint Reserved1;

        public ulong CurrentLBA;
        public ulong BackupLBA;

        public ulong FirstUsableLBA;
        public ulong LastUsableLBA;

        public GPT_GUID DiskGuid;

        public ulong PartitionsLBA;
        public uint PartitionCount;
        public uint PartitionSize;
        public uint PartitionsCRC;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 92)]
        public byte[] Reserved;

    }

}
