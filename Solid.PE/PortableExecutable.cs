/*
 * Signs a PE32 or PE32+ image with a SHA-256 Authenticode signature and writes it back. The calls
 * run in the order Load, Sign, Compile, Save. Load reads the image, finds the CheckSum field and
 * the certificate table entry, and cuts off any old certificate table. Sign pads the image, hashes
 * it and builds the PKCS #7 signature into Signature. Compile appends that signature as a
 * certificate table and fixes up the directory entry and the checksum. These steps share Image,
 * Headers and the two field offsets, and ParseHeaders refreshes them after Image changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Solid.Common;
using Solid.Common.Logging;
using Solid.Common.Signing;
using BcAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace Solid.PE
{
    /// <summary>
    /// A PE/COFF image (PE32 or PE32+) with an Authenticode signature (PKCS #7 SignedData over SpcIndirectDataContent)
    /// in its certificate table.
    /// </summary>
    public class PortableExecutable
    {
        static readonly string[] Extensions = { ".exe", ".dll", ".sys", ".ocx", ".scr", ".cpl", ".efi", ".drv" };

        const string SpcIndirectDataObjId = "1.3.6.1.4.1.311.2.1.4";
        const string SpcPeImageDataObjId = "1.3.6.1.4.1.311.2.1.15";
        const string SpcStatementTypeObjId = "1.3.6.1.4.1.311.2.1.11";
        const string SpcIndividualSpKeyPurposeObjId = "1.3.6.1.4.1.311.2.1.21";
        const string SpcSpOpusInfoObjId = "1.3.6.1.4.1.311.2.1.12";
        const string SpcRfc3161ObjId = "1.3.6.1.4.1.311.3.3.1";

        /// <summary>
        /// Revision and type written into the WIN_CERTIFICATE header that Compile puts before the
        /// signature.
        /// </summary>
        const ushort WinCertRevision2 = 0x0200;
        const ushort WinCertTypePkcsSignedData = 0x0002;

        byte[] Image;
        /// <summary>
        /// Null until Sign succeeds; Compile refuses to run while it is null.
        /// </summary>
        byte[] Signature;
        PEHeaders Headers;
        int CheckSumOffset;
        int SecurityDirectoryOffset;

        public static bool IsValidExtension(string path)
        {
            return Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsValid(string path)
        {
            try
            {
                using var reader = new BinaryReader(File.OpenRead(path));
                // Requires at least 64 bytes and the DOS header signature in the first two bytes.
                if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
                    return false;
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                // The 32-bit value at 0x3C is the file offset of the PE signature, which must fit
                // inside the file.
                uint peOffset = reader.ReadUInt32();
                if (peOffset + 4 > reader.BaseStream.Length)
                    return false;
                reader.BaseStream.Seek(peOffset, SeekOrigin.Begin);
                return reader.ReadUInt32() == 0x00004550;
            }
            catch (Exception)
            {
                // Any read failure, such as a missing or unreadable file, reports the file as not
                // PE.
                return false;
            }
        }

        public void Load(string path, IProgress<LogMessage> progress = null)
        {
            Image = File.ReadAllBytes(path);
            Signature = null;
            ParseHeaders();

            // An old signature (certificate table at the end of the file) is cut off: signing replaces it.
            var certificateTable = Headers.PEHeader.CertificateTableDirectory;
            // For the certificate table the directory holds a file offset, not an RVA. Everything
            // from that offset on is dropped and the directory entry is zeroed. Headers still
            // describe the old table until ParseHeaders runs again.
            if (certificateTable.Size > 0 && certificateTable.RelativeVirtualAddress > 0 && certificateTable.RelativeVirtualAddress <= Image.Length)
            {
                Array.Resize(ref Image, certificateTable.RelativeVirtualAddress);
                Array.Clear(Image, SecurityDirectoryOffset, 8);
            }

            progress?.Report(new LogMessage("Loaded portable executable", new OrderedDictionary<string, object>
            {
                { "path", path },
                { "format", Headers.PEHeader.Magic.ToString() },
                { "size", Image.Length },
                { "oldSignatureSize", certificateTable.Size }
            }));
        }

        void ParseHeaders()
        {
            using var stream = new MemoryStream(Image, false);
            Headers = new PEHeaders(stream);
            // PEHeaderStartOffset is the start of the optional header, where CheckSum sits at byte
            // 64 in both formats.
            CheckSumOffset = Headers.PEHeaderStartOffset + 64;
            // The data directories begin at byte 96 (PE32) or 112 (PE32+) of the optional header.
            // The certificate table is entry 4 and each entry is 8 bytes, giving 128 or 144.
            SecurityDirectoryOffset = Headers.PEHeaderStartOffset + (Headers.PEHeader.Magic == PEMagic.PE32Plus ? 144 : 128);
        }

        /// <summary>
        /// The Authenticode image hash: the whole file except the CheckSum field and the security directory entry.
        /// </summary>
        byte[] ComputeImageHash()
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Three ranges are hashed: up to CheckSum, from after CheckSum to the directory entry,
            // and from after the entry to the end of Image. Sign calls this before Compile appends
            // the table.
            hash.AppendData(Image, 0, CheckSumOffset);
            hash.AppendData(Image, CheckSumOffset + 4, SecurityDirectoryOffset - CheckSumOffset - 4);
            hash.AppendData(Image, SecurityDirectoryOffset + 8, Image.Length - SecurityDirectoryOffset - 8);
            return hash.GetHashAndReset();
        }

        static Asn1Encodable CreateSpcIndirectDataContent(byte[] digest)
        {
            // SpcPeImageData { flags BIT STRING {}, file [0] SpcLink { file [2] SpcString { unicode [0] "<<<Obsolete>>>" } } }
            var file = new DerTaggedObject(true, 0, new DerTaggedObject(true, 2, new DerTaggedObject(false, 0, new DerBmpString("<<<Obsolete>>>"))));
            var peImageData = new DerSequence(new DerBitString(new byte[0]), file);
            var data = new DerSequence(new DerObjectIdentifier(SpcPeImageDataObjId), peImageData);
            // The digest info names SHA-256 with NULL parameters and carries the image hash.
            var digestInfo = new DerSequence(new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier("SHA256"), DerNull.Instance), new DerOctetString(digest));
            return new DerSequence(data, digestInfo);
        }

        public void Sign(X509Certificate2Collection certificates, Uri timestampUri, bool addDataStore, IProgress<LogMessage> progress = null)
        {
            // First throws if no certificate in the collection has a private key.
            var signer = new LocalKeyStoreSigner(certificates.First(c => c.HasPrivateKey), certificates) { TimestampUri = timestampUri };

            // The certificate table starts 8-byte aligned; the padding is part of the hashed image.
            Array.Clear(Image, SecurityDirectoryOffset, 8);
            // Example: a 1001-byte image grows to 1008 bytes (1001 + 8 - 1). The added zeros are
            // hashed, so the table Compile appends has to follow them directly.
            if (Image.Length % 8 != 0)
                Array.Resize(ref Image, Image.Length + 8 - Image.Length % 8);

            var imageHash = ComputeImageHash();
            var spcIndirectDataContent = CreateSpcIndirectDataContent(imageHash);

            // The message digest covers the content octets of SpcIndirectDataContent, without its tag and length.
            var encoded = spcIndirectDataContent.GetDerEncoded();
            // A length byte below 0x80 is the length itself; otherwise its low bits count the
            // length bytes that follow. Example: content of 300 bytes encodes as 0x82 0x01 0x2C,
            // so lengthOctets is 3 and hashing starts at byte 4.
            var lengthOctets = encoded[1] < 0x80 ? 1 : 1 + (encoded[1] & 0x7F);
            var messageDigest = SHA256.HashData(encoded.AsSpan(1 + lengthOctets));

            var signedAttributes = SignatureUtils.CreateCmsSignedAttributes(new DerObjectIdentifier(SpcIndirectDataObjId), messageDigest);
            // Besides the attributes from CreateCmsSignedAttributes, the statement type is set to
            // individual signing and an empty opus info is added.
            signedAttributes.Add(new BcAttribute(new DerObjectIdentifier(SpcStatementTypeObjId), new DerSet(new DerSequence(new DerObjectIdentifier(SpcIndividualSpKeyPurposeObjId)))));
            signedAttributes.Add(new BcAttribute(new DerObjectIdentifier(SpcSpOpusInfoObjId), new DerSet(new DerSequence())));

            var signature = signer.GenerateSignature("SHA256", signedAttributes);

            var unsignedAttributes = new Asn1EncodableVector();
            var countersignCertificates = default(Asn1EncodableVector);
            if (signer.TimestampUri != null)
            {
                // The counter-signature is requested over the signature value just made.
                var counterSignature = Timestamp.GetCounterSignature(signer.TimestampUri, signature, "SHA256", signer.TimestampFormat);
                // An RFC 3161 token is added under SpcRfc3161ObjId. For other formats the
                // counter-signer's certificates are collected and passed on to
                // GeneratePkcs7Signature.
                if (signer.TimestampFormat == TimestampFormat.RFC3161)
                {
                    unsignedAttributes.AddAll(SignatureUtils.CreateCounterSignatureAttributes(counterSignature, TimestampFormat.RFC3161, new DerObjectIdentifier(SpcRfc3161ObjId)));
                }
                else
                {
                    unsignedAttributes.AddAll(SignatureUtils.CreateCounterSignatureAttributes(counterSignature, signer.TimestampFormat));
                    countersignCertificates = new Asn1EncodableVector();
                    foreach (var certificate in counterSignature.GetCertificates().EnumerateMatches(null))
                        countersignCertificates.Add(certificate.CertificateStructure);
                }
            }

            unsignedAttributes.Add(SignatureUtils.CreateAppVersionAttribute());

            if (addDataStore)
            {
                unsignedAttributes.Add(SignatureUtils.CreateDataStoreAttribute(DataStore.GetBytes(DataStore.DefaultSize, null, DataStore.Version.V3), true));
            }

            // The encapsulated content is SpcIndirectDataContent, explicitly tagged [0] after its
            // type identifier. Its content octets are what messageDigest covers.
            var encapsulatedContentInfo = new Asn1EncodableVector(new DerObjectIdentifier(SpcIndirectDataObjId), new DerTaggedObject(true, 0, spcIndirectDataContent));

            Signature = signer.GeneratePkcs7Signature(encapsulatedContentInfo, signature, "SHA256", messageDigest, "SHA256", signedAttributes, unsignedAttributes, countersignCertificates);

            progress?.Report(new LogMessage("Signed portable executable", new OrderedDictionary<string, object>
            {
                { "imageHash", Convert.ToHexStringLower(imageHash) },
                { "signer", signer.LeafCertificate.Subject },
                { "timestampUrl", signer.TimestampUri },
                { "timestampFormat", signer.TimestampFormat.ToString() },
                { "datastore", addDataStore },
                { "signatureSize", Signature.Length }
            }));
        }

        public void Compile(IProgress<LogMessage> progress = null)
        {
            if (Signature == null)
                throw new InvalidOperationException("The portable executable is not signed");

            // Pads the signature to a multiple of 8. Example: a 1500-byte signature gets 4 padding
            // bytes, and length is 8 + 1500 + 4 = 1512, counting the 8-byte header.
            int padding = Signature.Length % 8 == 0 ? 0 : 8 - Signature.Length % 8;
            int length = 8 + Signature.Length + padding;
            // Image is already 8-byte aligned after Sign, so the table starts on an 8-byte
            // boundary at the old end of the file.
            int offset = Image.Length;

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Image);
                // WIN_CERTIFICATE header: a 32-bit length, then the revision and the certificate
                // type, little-endian as BinaryWriter writes them.
                writer.Write(length);
                writer.Write(WinCertRevision2);
                writer.Write(WinCertTypePkcsSignedData);
                writer.Write(Signature);
                writer.Write(new byte[padding]);
                writer.Flush();
                Image = stream.ToArray();
            }

            // The directory entry gets the table's file offset and size first, and only then is
            // the checksum computed, so it covers the final directory entry.
            BitConverter.TryWriteBytes(Image.AsSpan(SecurityDirectoryOffset), offset);
            BitConverter.TryWriteBytes(Image.AsSpan(SecurityDirectoryOffset + 4), length);
            BitConverter.TryWriteBytes(Image.AsSpan(CheckSumOffset), ComputeCheckSum());
            ParseHeaders();

            progress?.Report(new LogMessage("Compiled portable executable", new OrderedDictionary<string, object>
            {
                { "certificateTableOffset", offset },
                { "certificateTableSize", length },
                { "checkSum", Headers.PEHeader.CheckSum }
            }));
        }

        /// <summary>
        /// The PE checksum: 16-bit one's-complement sum of the file with the CheckSum field as 0, plus the file length.
        /// </summary>
        uint ComputeCheckSum()
        {
            ulong sum = 0;
            // Sums the file as little-endian 16-bit words, skipping the two words of the CheckSum
            // field, and folds the carry back in after each add. Example: 0xFFFF + 0x0001 gives
            // 0x10000, which folds to 0x0000 + 0x1 = 0x0001.
            for (int i = 0; i < Image.Length; i += 2)
            {
                if (i == CheckSumOffset || i == CheckSumOffset + 2)
                    continue;
                // An odd final byte is added on its own.
                sum += i + 1 < Image.Length ? BitConverter.ToUInt16(Image, i) : Image[i];
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            sum = (sum & 0xFFFF) + (sum >> 16);
            // The folded sum plus the file length is the value stored as the checksum.
            return (uint)sum + (uint)Image.Length;
        }

        public void Print()
        {
            // Print reads Headers, so it shows the state at the last ParseHeaders, not changes
            // made to Image since then.
            var coff = Headers.CoffHeader;
            var pe = Headers.PEHeader;

            Log.Report("COFF header", new OrderedDictionary<string, object>
            {
                { "machine", coff.Machine.ToString() },
                { "numberOfSections", coff.NumberOfSections },
                { "timeDateStamp", coff.TimeDateStamp },
                { "characteristics", coff.Characteristics.ToString() }
            });

            Log.Report("Optional header", new OrderedDictionary<string, object>
            {
                { "magic", pe.Magic.ToString() },
                { "addressOfEntryPoint", pe.AddressOfEntryPoint },
                { "imageBase", pe.ImageBase },
                { "sizeOfImage", pe.SizeOfImage },
                { "sizeOfHeaders", pe.SizeOfHeaders },
                { "subsystem", pe.Subsystem.ToString() },
                { "checkSum", pe.CheckSum },
                { "securityDirectory", new OrderedDictionary<string, object>
                    {
                        { "offset", pe.CertificateTableDirectory.RelativeVirtualAddress },
                        { "size", pe.CertificateTableDirectory.Size }
                    }
                }
            });

            var sections = new List<OrderedDictionary<string, object>>();
            foreach (var section in Headers.SectionHeaders)
            {
                sections.Add(new OrderedDictionary<string, object>
                {
                    { "name", section.Name },
                    { "virtualAddress", section.VirtualAddress },
                    { "virtualSize", section.VirtualSize },
                    { "pointerToRawData", section.PointerToRawData },
                    { "sizeOfRawData", section.SizeOfRawData },
                    { "characteristics", section.SectionCharacteristics.ToString() }
                });
            }

            Log.Report("Sections", new OrderedDictionary<string, object> { { "sections", sections } });
        }

        public void Save(string path, IProgress<LogMessage> progress = null)
        {
            // Writes Image as it stands. Without Compile the file has no signature, and any old
            // one was already cut off by Load.
            File.WriteAllBytes(path, Image);

            progress?.Report(new LogMessage("Saved portable executable", new OrderedDictionary<string, object>
            {
                { "path", path },
                { "size", Image.Length }
            }));
        }
    }
}
