using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Signing;
using Solid.MachO;

namespace Solid.DMG
{
    /// <summary>
    /// Code signature of a disk image: a Mach-O style embedded signature stored after the XML resource list, where
    /// the koly trailer points (CodeSignatureOffset/Length). The code directory holds a single hash of everything before
    /// the signature (one page), and the RepSpecific special slot holds the hash of the koly without the signature fields.
    /// </summary>
    public partial class UniversalDisk
    {
        /// <summary>
        /// Sign sets this and Save writes it, so calling Save before Sign throws.
        /// </summary>
        private CodeSignBlob Signature;
        /// <summary>
        /// This is how many bytes of Source the signature covers. Save also places the signature at
        /// this offset.
        /// </summary>
        private ulong CodeLimit;

        public void Sign(string Ident, X509Certificate2Collection Certificates, Uri TimestampUri, bool AddDataStore, IProgress<AsyncStatus> Progress = null)
        {
            // the signed data ends where the signature goes: after the XML, or where an earlier signature starts
            CodeLimit = Header.CodeSignatureLength > 0 ? Header.CodeSignatureOffset : Header.XMLOffset + Header.XMLLength;

            Progress.Report("Signing image", new OrderedDictionary<string, object> { { "identifier", Ident }, { "codeLimit", CodeLimit } });

            Signature = new CodeSignBlob(GetSpecialHash, GetCodeHashes)
            {
                Identifier = Ident,
                PageSize = 1,
                EnableHardenedRuntime = false,
                Signer = Certificates == null ? null : new LocalKeyStoreSigner(Certificates.First(C => C.HasPrivateKey), Certificates) { TimestampUri = TimestampUri },
                DataStore = AddDataStore ? DataStore.GetBytes(DataStore.DefaultSize) : null,
            };

            var Hash = Signature.GetOrCreateCodeHash(SecCodeSignatureHashType.SHA256);
            // The directory must record the same limit that GetCodeHashes and Save use.
            Hash.CodeLimit = (long)CodeLimit;

            using (var CodeStream = new MemoryStream(Source, 0, (int)CodeLimit, false))
            {
                Signature.ComputeSigningHashes(CodeStream);
            }
        }

        private byte[] GetSpecialHash(CodeSignSlotType Type, string Algorithm)
        {
            if (Type != CodeSignSlotType.RepSpecific)
            {
                return null;
            }

            // Both signature fields are zeroed for this hash, so it stays valid after Save fills
            // them in.
            var Trailer = Header;
            Trailer.CodeSignatureOffset = 0;
            Trailer.CodeSignatureLength = 0;

            return Trailer.ToBytes(Endianness.Big).ToHash(Algorithm);
        }

        private List<byte[]> GetCodeHashes(string Algorithm, uint PageSize, long CodeLimit, Stream CodeStream)
        {
            // a single page: the whole image before the signature
            return new List<byte[]> { Source.ToHash(Algorithm, 0, (int)CodeLimit) };
        }

        public void Save(string TargetPath, IProgress<AsyncStatus> Progress = null)
        {
            byte[] SignatureData;

            using (var Stream = new MemoryStream())
            using (var Writer = new BinaryWriter(Stream))
            {
                Signature.Write(Writer);
                Writer.Flush();
                SignatureData = Stream.ToArray();
            }

            // This comes after Sign, but the special hash zeroes these fields, so updating them
            // does not invalidate it.
            Header.CodeSignatureOffset = CodeLimit;
            Header.CodeSignatureLength = (ulong)SignatureData.Length;

            Progress.Report("Saving image", new OrderedDictionary<string, object> { { "targetPath", TargetPath }, { "signatureLength", SignatureData.Length } });

            // the target may be the source: write beside it, then replace it
            var TempPath = TargetPath + ".tmp";

            // The file holds the signed bytes, then the signature, then the trailer last, where
            // Load looks for it. Anything in Source beyond CodeLimit, such as an older signature
            // or trailer, is dropped.
            using (var FileStream = File.Create(TempPath))
            {
                FileStream.Write(Source, 0, (int)CodeLimit);
                FileStream.Write(SignatureData, 0, SignatureData.Length);
                FileStream.WriteStruct(Header, Endianness.Big);
            }

            // Overwrite is true, so an existing target, including the source image, is replaced.
            File.Move(TempPath, TargetPath, true);
        }
    }
}
