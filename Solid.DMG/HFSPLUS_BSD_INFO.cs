/*
 * 16 bytes: owner and group uints, two one-byte flag sets at offsets 8 and 9, a ushort mode at
 * offset 10, then a uint.
 */
using System.Runtime.InteropServices;

namespace Solid.DMG
{

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFSPLUS_BSD_INFO
    {

        public uint OwnerID;
        public uint GroupID;

        public HFSPLUS_ADMIN_FLAGS AdminFlags;
        public HFSPLUS_OWNER_FLAGS OwnerFlags;

        public HFSPLUS_FILEMODE_FLAGS FileMode;

        public uint Special;

    }

}
