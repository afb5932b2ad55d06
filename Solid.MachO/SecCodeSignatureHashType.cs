/*
 * Lists code-signature hash algorithm identifiers as byte-sized values; three carry Description
 * attributes naming them, while the two Skein entries have none.
 */
using Solid.Common;

namespace Solid.MachO
{
    public enum SecCodeSignatureHashType : byte
    {
        [System.ComponentModel.Description("NoHash")]
        kSecCodeSignatureNoHash = 0,

        [System.ComponentModel.Description("SHA1")]
        SHA1 = 1,
        [System.ComponentModel.Description("SHA256")]
        SHA256 = 2,
        kSecCodeSignatureHashPrestandardSkein160x256 = 32,
        kSecCodeSignatureHashPrestandardSkein256x512 = 33
    }
}
