using Solid.Common;

namespace Solid.MachO
{
    public enum SecCodeHashType : byte
    {
        [System.ComponentModel.Description("NoHash")]
        kSecCodeSignatureNoHash = 0,

        [System.ComponentModel.Description("SHA1")]
        kSecCodeSignatureHashSHA1 = 1,
        [System.ComponentModel.Description("SHA256")]
        kSecCodeSignatureHashSHA256 = 2,
        kSecCodeSignatureHashPrestandardSkein160x256 = 32,
        kSecCodeSignatureHashPrestandardSkein256x512 = 33
    }
}
