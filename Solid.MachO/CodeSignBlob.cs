/*
 * Builds, parses, signs and checks the embedded code-signature superblob of a Mach-O binary. Read
 * parses each code directory blob into per-algorithm CodeHash entries and caches the entitlement
 * and requirement blobs. Write runs GenerateBlobs, which rebuilds requirements, entitlements and
 * one code directory per hash type, and then GenerateSignature, which wraps a CMS signature over
 * the chosen code directory. Page and special-slot hashes come from two caller-supplied delegates.
 * Hashes, PageSize and the cached blobs are shared state: code hashes must be set up before Write,
 * and Verify expects Read to have run.
 */
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;
using Solid.Common.Signing;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Solid.MachO
{
    public class CodeSignBlob : SuperBlob
    {
        /// <summary>
        /// Supplies the hash for a special slot that this class cannot compute from its own cached
        /// blobs; returning null marks the slot as empty.
        /// </summary>
        public delegate byte[] GetSpecialHashDelegate(CodeSignSlotType type, string algorithm);
        /// <summary>
        /// Hashes the code in PageSize pages up to codeLimit and returns one hash per page, in page
        /// order.
        /// </summary>
        public delegate List<byte[]> GetCodeHashesDelegate(string algorithm, uint pageSize, long codeLimit, Stream codeStream);

        /// <summary>
        /// When null, GenerateBlobs builds no requirements, turns hardened runtime off, and Write
        /// emits no CMS signature.
        /// </summary>
        public AsymmetricSigner Signer;
        private CODE_SIGNATURE_FLAGS signatureFlags;
        public string Identifier;
        public string TeamId;
        /// <summary>
        /// Stored in the code directory as a power of two, so it must stay a power of two: 4096 is
        /// written as 12.
        /// </summary>
        public uint PageSize = 4096;
        private SCATTER scatter;
        internal ulong execSegBase;
        internal ulong execSegLimit;
        public bool SupportLegacySha1 = false;
        /// <summary>
        /// Only ever raised by WriteCodeDirectory, never lowered, and it decides which optional
        /// header fields are read or written.
        /// </summary>
        private CODE_DIRECTORY_VERSION version = CODE_DIRECTORY_VERSION.Scatter;
        public byte[] Entitlements;
        public byte[] DataStore;
        /// <summary>
        /// One entry per hash algorithm, each holding that algorithm's special-slot and code-page
        /// hashes; GenerateBlobs writes one code directory per entry.
        /// </summary>
        public List<CodeHash> Hashes = new();
        public bool SupportAppleCertExtension = true;

        public bool EnableHardenedRuntime = true;

        /// <summary>
        /// Cached blobs whose header-inclusive bytes are hashed into the Requirements, Entitlement
        /// and EntitlementDer special slots.
        /// </summary>
        private SuperBlob requirementSetBlob;
        private EntitlementBlob entitlementBlob;
        private EntitlementBlob entitlementDerBlob;

        public GetSpecialHashDelegate GetSpecialHash;
        
        public GetCodeHashesDelegate GetCodeHashes;
        public const int EstimatedSignatureSize = 18000;

        public CodeSignBlob() : base()
        {
            Magic = (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_SIGNATURE;
        }
        
        public CodeSignBlob(GetSpecialHashDelegate GetSpecialHash, GetCodeHashesDelegate GetCodeHashes) : this()
        {
            this.GetSpecialHash = GetSpecialHash;
            this.GetCodeHashes = GetCodeHashes;
        }

        /// <summary>
        /// Builds the special-slot hash list for one algorithm in the order the code directory
        /// stores it, highest slot first. Slot types at or above AlternateCodeDirectory and the
        /// CodeDir slot itself are excluded. Gaps inside the range stay as null entries, and the
        /// writer and verifier replace those with the empty hash.
        /// </summary>
        private List<byte[]> GenerateSpecialHashes(string algorithm)
        {
            var hashes = new List<byte[]>();

            // Enum.GetValues returns the values sorted by magnitude, so slots are visited from the
            // lowest number upward.
            foreach (CodeSignSlotType type in Enum.GetValues(typeof(CodeSignSlotType))) {
                if ((uint)type >= (uint)CodeSignSlotType.AlternateCodeDirectory)
                    continue;

                byte[] hash = null;

                switch (type) {
                    case CodeSignSlotType.CodeDir:
                        continue;
                    case CodeSignSlotType.Entitlement:
                        hash = entitlementBlob?.DataWithHeader.ToHash(algorithm);
                        break;
                    case CodeSignSlotType.EntitlementDer:
                        hash = entitlementDerBlob?.DataWithHeader.ToHash(algorithm);
                        break;
                    case CodeSignSlotType.Requirements:
                        hash = requirementSetBlob?.DataWithHeader.ToHash(algorithm);
                        break;
                    default:
                        hash = GetSpecialHash?.Invoke(type, algorithm);
                        break;
                }

                // Inserting at the front reverses the order. If only the two lowest slots produce
                // hashes h1 and h2, the list becomes [null, …, h2, h1].
                hashes.Insert(0, hash);
            }

            // Trims the unused highest slots, so SpecialSlots counts only up to the highest slot
            // that has a hash. The example above becomes [h2, h1].
            while (hashes.Count > 0 && hashes[0] == null)
                hashes.RemoveAt(0);

            return hashes;
        }

        /// <summary>
        /// Returns the single CodeHash for an algorithm and adds one if none exists, so Hashes
        /// keeps at most one entry per type when entries are added through this method.
        /// </summary>
        public CodeHash GetOrCreateCodeHash(SecCodeSignatureHashType type)
        {
            CodeHash hash = Hashes.Where(h => h.Type == type).FirstOrDefault();

            if (hash == null) {
                hash = new CodeHash(type);
                Hashes.Add(hash);
            }

            return hash;
        }

        /// <summary>
        /// Fills ActualCode, which VerifyCodeHashes compares against the hashes read from the code
        /// directory, so the stored Code list stays untouched.
        /// </summary>
        public void ComputeVerificationHashes(Stream codeStream)
        {
            foreach (var hash in Hashes)
                hash.ActualCode = GetCodeHashes(hash.Name, PageSize, hash.CodeLimit, codeStream);
        }

        /// <summary>
        /// Overwrites the placeholder Code hashes set by InitializeCodeHashes with real page
        /// hashes. It must run before Write so the code directory carries them.
        /// </summary>
        public void ComputeSigningHashes(Stream codeStream)
        {
            foreach (var hash in Hashes)
                hash.Code = GetCodeHashes(hash.Name, PageSize, hash.CodeLimit, codeStream);
        }

        /// <summary>
        /// Prepares one CodeHash per algorithm to be signed, with placeholder page hashes sized for
        /// the code so that layout and size are known before real hashes exist. SHA-1 is inserted
        /// first when legacy support is on.
        /// </summary>
        public void InitializeCodeHashes(long codeLimit)
        {
            List<SecCodeSignatureHashType> hashTypes = [SecCodeSignatureHashType.SHA256];
            
            if (SupportLegacySha1)
                hashTypes.Insert(0, SecCodeSignatureHashType.SHA1);

            foreach (SecCodeSignatureHashType type in hashTypes) {
                CodeHash hash = GetOrCreateCodeHash(type);

                hash.CodeLimit = codeLimit;

                // Rounds the slot count up to whole pages. With codeLimit 10000 and PageSize 4096,
                // 10000 / 4096 gives 2, and 2 × 4096 = 8192 < 10000, so there are 3 slots.
                var codeSlots = (hash.CodeLimit / (long)PageSize);
                if ((codeSlots * (long)PageSize) < hash.CodeLimit)
                    codeSlots++;

                hash.Code = EmptyHash.GetList(hash.Name, codeSlots);
            }
        }

        /// <summary>
        /// Parses one code directory from a reader over the blob data without its header. It sets
        /// PageSize, version, flags, TeamId and Identifier, and appends the slot hashes into the
        /// CodeHash for the directory's hash type.
        /// </summary>
        private CODE_DIRECTORY ReadCodeDirectory(BinaryReader reader)
        {
            uint scatterOffset = 0;
            uint teamIdOffset = 0;

            var codeDir = reader.ReadStruct<CODE_DIRECTORY>();

            // The page size is stored as an exponent. Values of 32 or more would not fit the uint
            // result of 2^n.
            if (codeDir.PageSize >= 32)
                throw new InvalidDataException("Code directory has invalid page size");

            PageSize = (uint)Math.Pow(2, codeDir.PageSize);

            version = codeDir.Version;
            signatureFlags = codeDir.Flags;

            // Each later version appends extra fields after the fixed structure, so they are read
            // in version order. Fields this class does not keep are read only to move past them.
            if (codeDir.Version >= CODE_DIRECTORY_VERSION.Scatter)
                scatterOffset = reader.ReadUInt32BE();

            if (codeDir.Version >= CODE_DIRECTORY_VERSION.TeamId)
                teamIdOffset = reader.ReadUInt32BE();

            if (codeDir.Version >= CODE_DIRECTORY_VERSION.CodeLimit64) {
                reader.ReadUInt32BE();
                reader.ReadUInt64BE();
            }

            if (codeDir.Version >= CODE_DIRECTORY_VERSION.ExecSegment) {
                execSegBase = reader.ReadUInt64BE();
                execSegLimit = reader.ReadUInt64BE();
                reader.ReadUInt64BE();
            }

            if (codeDir.Version >= CODE_DIRECTORY_VERSION.Runtime) {
                var runtimeVersion = new VERSION32(reader.ReadUInt32BE());
                reader.ReadUInt32BE();
            }

            if (scatterOffset > 0) {
                // Offsets in the directory count from the start of the blob including its header,
                // while this reader starts after the header, so HeaderSize is subtracted.
                reader.Seek(scatterOffset - (long)HeaderSize, SeekOrigin.Begin);

                scatter = reader.ReadStruct<SCATTER>();
                scatter.Print();
            }

            if (teamIdOffset > 0) {
                reader.Seek(teamIdOffset - (long)HeaderSize, SeekOrigin.Begin);

                TeamId = reader.ReadNullTerminatedAsciiString();
            }

            reader.Seek(codeDir.IdentOffset - (long)HeaderSize, SeekOrigin.Begin);

            Identifier = reader.ReadNullTerminatedAsciiString();

            CodeHash hash = Hashes.Where(h => h.Type == codeDir.HashType).FirstOrDefault();

            if (hash == null) {
                hash = new CodeHash(codeDir.HashType);
                Hashes.Add(hash);
            }

            // Special hashes sit immediately before HashOffset and code hashes after it. With
            // 32-byte hashes, 3 special slots and HashOffset 200, the special hashes span 104–200
            // and the code hashes start at 200, before HeaderSize is subtracted.
            long hashStart = (long)codeDir.HashOffset - (long)HeaderSize;
            long specialStart = hashStart - ((long)codeDir.SpecialSlots * (long)hash.Size);
            long codeEnd = hashStart + ((long)codeDir.CodeSlots * (long)hash.Size);

            // Rejects directories whose slot ranges would start before the blob or run past its
            // end, and nonzero slot counts for a hash type whose size is zero.
            if ((hash.Size == 0 && (codeDir.SpecialSlots != 0 || codeDir.CodeSlots != 0)) || specialStart < 0 || hashStart < 0 || codeEnd > reader.BaseStream.Length)
                throw new InvalidDataException("Code directory hash slots exceed blob size");

            reader.Seek(codeDir.HashOffset - (long)HeaderSize - ((long)codeDir.SpecialSlots * (long)hash.Size), SeekOrigin.Begin);

            hash.CodeLimit = codeDir.CodeLimit;

            for (var i = 0; i < (long)codeDir.SpecialSlots; i++)
                hash.Special.Add(reader.ReadBytes((int)hash.Size));

            reader.Seek(codeDir.HashOffset - (long)HeaderSize, SeekOrigin.Begin);

            for (var i = 0; i < (long)codeDir.CodeSlots; i++)
                hash.Code.Add(reader.ReadBytes((int)hash.Size));

            return codeDir;
        }

        /// <summary>
        /// Serializes one code directory for a CodeHash. The layout is the fixed structure, the
        /// version-dependent fields, the NUL-terminated identifier, the optional NUL-terminated
        /// team id, then the special hashes followed by the code hashes. It may raise the stored
        /// version, which is kept for later calls.
        /// </summary>
        private CODE_DIRECTORY WriteCodeDirectory(BinaryWriter writer, CodeHash hash)
        {
            var codeDir = new CODE_DIRECTORY();
            uint scatterOffset = 0;
            uint teamIdOffset = 0;

            var identifierBytes = Encoding.ASCII.GetBytes(Identifier);
            byte[] teamIdBytes = null;

            codeDir.Flags = signatureFlags;

            // A team id needs at least the TeamId version. With entitlements the version rises to
            // ExecSegment, and with hardened runtime it rises to PreEncrypt and the Runtime flag
            // is set. None of these bumps happen without a team id.
            if (!string.IsNullOrEmpty(TeamId)) {
                if (version < CODE_DIRECTORY_VERSION.TeamId)
                    version = CODE_DIRECTORY_VERSION.TeamId;

                teamIdBytes = Encoding.ASCII.GetBytes(TeamId);

                if (Entitlements != null)
                    if (version < CODE_DIRECTORY_VERSION.ExecSegment)
                        version = CODE_DIRECTORY_VERSION.ExecSegment;

                if (EnableHardenedRuntime) {
                    if (version < CODE_DIRECTORY_VERSION.PreEncrypt) {
                        version = CODE_DIRECTORY_VERSION.PreEncrypt;
                    }
                    codeDir.Flags |= CODE_SIGNATURE_FLAGS.Runtime;
                }
            }

            codeDir.Version = version;
            // Converts PageSize back to its exponent, so 4096 becomes 12.
            codeDir.PageSize = (byte)(Math.Log(PageSize) / Math.Log(2));

            codeDir.CodeLimit = (uint)hash.CodeLimit;

            codeDir.CodeSlots = (uint)hash.Code.Count;
            codeDir.SpecialSlots = (uint)hash.Special.Count;

            // Starts from the structure size plus two 32-bit words, so the offset counts from the
            // blob start including its header. Each version-dependent field written below is then
            // added.
            codeDir.IdentOffset = (uint)(Marshal.SizeOf(codeDir) + (Marshal.SizeOf(typeof(uint)) * 2));

            if (version >= CODE_DIRECTORY_VERSION.Scatter)
                codeDir.IdentOffset += (uint)Marshal.SizeOf(typeof(uint));  //PlusScatterOffset

            if (version >= CODE_DIRECTORY_VERSION.TeamId)
                codeDir.IdentOffset += (uint)Marshal.SizeOf(typeof(uint));  //PlusTeamIdOffset

            if (version >= CODE_DIRECTORY_VERSION.CodeLimit64)
                codeDir.IdentOffset += (uint)(Marshal.SizeOf(typeof(uint)) * 3);  //PlusCodeLimit64

            if (version >= CODE_DIRECTORY_VERSION.ExecSegment)
                codeDir.IdentOffset += (uint)(Marshal.SizeOf(typeof(ulong)) * 3);    //PlusExecSeg

            if (version >= CODE_DIRECTORY_VERSION.Runtime)
                codeDir.IdentOffset += (uint)(Marshal.SizeOf(typeof(uint)) * 2);  //PlusVersion

            codeDir.HashType = hash.Type;
            codeDir.HashSize = hash.Size;
            // The identifier is followed by one NUL byte. An identifier of "abc" puts HashOffset 4
            // bytes after IdentOffset.
            codeDir.HashOffset = (uint)(codeDir.IdentOffset + identifierBytes.Length + 1);

            if ((version >= CODE_DIRECTORY_VERSION.TeamId) && !string.IsNullOrEmpty(TeamId)) {
                // The team id string is placed right after the identifier and before the hashes.
                teamIdOffset = codeDir.HashOffset;
                codeDir.HashOffset += (uint)(teamIdBytes.Length + 1);
            }

            // HashOffset must point at the first code hash, past the special hashes. Two 32-byte
            // special slots add 64.
            codeDir.HashOffset += codeDir.SpecialSlots * codeDir.HashSize;

            writer.WriteStruct(codeDir);

            if (version >= CODE_DIRECTORY_VERSION.Scatter)
                writer.WriteUInt32BE(scatterOffset);

            if (version >= CODE_DIRECTORY_VERSION.TeamId)
                writer.WriteUInt32BE(teamIdOffset);

            if (version >= CODE_DIRECTORY_VERSION.CodeLimit64) {
                // The 64-bit code limit fields are written as zeros. The 32-bit CodeLimit in the
                // structure holds the value.
                writer.WriteUInt32BE(0);
                writer.WriteUInt64BE(0);
            }

            if (version >= CODE_DIRECTORY_VERSION.ExecSegment) {
                writer.WriteUInt64BE(execSegBase);
                writer.WriteUInt64BE(execSegLimit);

                // Starts from MainBinary and adds each flag whose description lists at least one
                // entitlement key set to true in the DER entitlements. Each description can hold
                // several comma-separated keys.
                SecCodeExecSegmentFlags execSegmentFlags = SecCodeExecSegmentFlags.MainBinary;

                foreach (SecCodeExecSegmentFlags flag in Enum.GetValues(typeof(SecCodeExecSegmentFlags))) {
                    foreach (var key in flag.ToDescriptionString().Split(",")) {
                        if ((entitlementDerBlob?.Plist.GetValue<bool>(key, false) ?? false)) {
                            execSegmentFlags |= flag;
                        }
                    }
                }

                writer.WriteUInt64BE((ulong)execSegmentFlags);
            }

            if (version >= CODE_DIRECTORY_VERSION.Runtime) {  
                // The fixed runtime version is packed into a single 32-bit value.
                var runtimeVersion = new VERSION32(10, 11, 0);
                writer.WriteUInt32BE(runtimeVersion.Data);
                writer.WriteUInt32BE(0);  // runtime
            }

            writer.Write(identifierBytes);
            writer.Write((byte)0);
            
            if (version >= CODE_DIRECTORY_VERSION.TeamId && !string.IsNullOrEmpty(TeamId)) {
                writer.Write(teamIdBytes);
                writer.Write((byte)0);
            }

            foreach (byte[] specialHash in hash.Special)
                writer.Write(specialHash ?? EmptyHash.GetBytes(hash.Type.ToDescriptionString()));

            foreach (byte[] codeHash in hash.Code)
                writer.Write(codeHash);

            return codeDir;
        }

        /// <summary>
        /// Parses the superblob, then the code directories, and caches the entitlement and
        /// requirement blobs so later special-hash checks and regeneration can use them.
        /// </summary>
        public override void Read(BinaryReader reader)
        {
            base.Read(reader);

            if (Magic != (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_SIGNATURE)
                throw new InvalidDataException("Code sign blob has invalid magic");

            // Each code directory blob with data fills Hashes for its own hash type.
            foreach (var blob in blobs)
                if (blob.Magic == (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_CODEDIRECTORY && blob.Data != null)
                    blob.Data.ReadFromArray((BinaryReader blobReader) =>
                    {
                        ReadCodeDirectory(blobReader).Print();
                    });

            entitlementBlob = Find<EntitlementBlob>((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_ENTITLEMENTS, (uint)CodeSignSlotType.Entitlement);
            entitlementBlob?.Print();
            entitlementDerBlob = Find<EntitlementBlob>((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_DER_ENTITLEMENTS, (uint)CodeSignSlotType.EntitlementDer);
            entitlementDerBlob?.Print();
            
            requirementSetBlob = Find<SuperBlob>((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_REQUIREMENTS, (uint)CodeSignSlotType.Requirements);
            GetRequirementsBlob(SecRequirementType.HostRequirementType)?.Print();
        }

        /// <summary>
        /// Picks the code directory whose header-inclusive bytes become the CMS content. The SHA-1
        /// directory is used when legacy support is on and it exists, otherwise the SHA-256
        /// directory.
        /// </summary>
        private byte[] GetCodeDirectoryToSign()
        {
            Blob blob = null;
            if (SupportLegacySha1)
                blob = FindCodeDirBlob(SecCodeSignatureHashType.SHA1);
            if (blob == null || !SupportLegacySha1)
                blob = FindCodeDirBlob(SecCodeSignatureHashType.SHA256);

            return blob.DataWithHeader;
        }

        /// <summary>
        /// Returns the position, among code-directory blobs only, of the last one with the given
        /// hash type, or -1 if none matches. Blobs without data still take up a position.
        /// </summary>
        public int GetCodeDirBlobIndex(SecCodeSignatureHashType type)
        {
            int index = 0;
            int foundIndex = -1;

            foreach (var blob in blobs)
                if (blob.Magic == (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_CODEDIRECTORY)
                {
                    if (blob.Data == null)
                        index++;
                    else
                    {
                        blob.Data.ReadFromArray((BinaryReader blobReader) =>
                        {
                            var codeDir = blobReader.ReadStruct<CODE_DIRECTORY>();

                            if (codeDir.HashType == type)
                                foundIndex = index;
                        });

                        index++;
                    }
                }

            return foundIndex;
        }

        /// <summary>
        /// Each code directory's hash type is read from its fixed structure. The loop does not stop
        /// early, so the last match is returned.
        /// </summary>
        public Blob FindCodeDirBlob(SecCodeSignatureHashType type)
        {
            Blob match = null;

            foreach (var blob in blobs)
                if (blob.Magic == (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_CODEDIRECTORY)
                {
                    if (blob.Data == null)
                        continue;
                        
                    blob.Data.ReadFromArray((BinaryReader blobReader) =>
                    {
                        var codeDir = blobReader.ReadStruct<CODE_DIRECTORY>();

                        if (codeDir.HashType == type)
                            match = blob;
                    });
                }

            return match;
        }

        /// <summary>
        /// A newly created directory blob has no data until GenerateBlobs assigns it.
        /// </summary>
        public Blob GetOrCreateCodeDirBlob(SecCodeSignatureHashType type)
        {
            Blob blob = FindCodeDirBlob(type);

            if (blob == null) {
                blob = new Blob((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_CODEDIRECTORY);
                Add(blob);
            }

            return blob;
        }

        /// <summary>
        /// Builds the sequence of (digest algorithm identifier, digest of the full code directory)
        /// pairs carried in a signed attribute. There is one pair per directory, SHA-1 first when
        /// enabled.
        /// </summary>
        private Asn1EncodableVector GetCodeDirectoryAsn1()
        {
            Asn1EncodableVector cdSetOfAttrEnc = new Asn1EncodableVector();

            if (SupportLegacySha1) {
                var sha1Blob = FindCodeDirBlob(SecCodeSignatureHashType.SHA1);
                
                Asn1EncodableVector sha1Sequence = new Asn1EncodableVector();
                sha1Sequence.Add(OiwObjectIdentifiers.IdSha1);
                sha1Sequence.Add(new DerOctetString(sha1Blob.DataWithHeader.ToSHA1()));
                
                cdSetOfAttrEnc.Add(new DerSequence(sha1Sequence));
            }

            var sha256Blob = FindCodeDirBlob(SecCodeSignatureHashType.SHA256);

            Asn1EncodableVector sha256Sequence = new Asn1EncodableVector();
            sha256Sequence.Add(NistObjectIdentifiers.IdSha256);
            sha256Sequence.Add(new DerOctetString(sha256Blob.DataWithHeader.ToSHA256()));

            cdSetOfAttrEnc.Add(new DerSequence(sha256Sequence));

            return cdSetOfAttrEnc;
        }

        /// <summary>
        /// Produces a property list whose "cdhashes" array holds one hash per code directory, in
        /// the same order as the ASN.1 attribute.
        /// </summary>
        private byte[] GetCodeDirectoryPlist()
        {
            List<object> hashes = new List<object>();

            if (SupportLegacySha1) {
                var sha1Blob = FindCodeDirBlob(SecCodeSignatureHashType.SHA1);

                hashes.Add(sha1Blob.DataWithHeader.ToSHA1());
            }

            var sha256Blob = FindCodeDirBlob(SecCodeSignatureHashType.SHA256);

            // The SHA-256 digest is cut to its first 20 bytes, so a 32-byte digest keeps bytes
            // 0–19 and matches the length of a SHA-1 entry.
            hashes.Add(sha256Blob.DataWithHeader.ToSHA256().Take(20).ToArray());

            var plist = new Plist();
            plist.SetValue("cdhashes", hashes);

            using (MemoryStream ms = new MemoryStream()) {
                plist.Save(ms);
                return ms.ToArray();
            }
        }
        
        /// <summary>
        /// Looks up the requirement of the given type inside the requirement set by its index
        /// entry. Returns null if the set or the entry is missing.
        /// </summary>
        public RequirementBlob GetRequirementsBlob(SecRequirementType type = SecRequirementType.HostRequirementType)
        {
            var blob = Find<SuperBlob>((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_REQUIREMENTS, (uint)CodeSignSlotType.Requirements);
            var index = blob?.indexes.FindIndex(i => i.Type == (uint)type) ?? -1;
            return index < 0 ? null : blob.FindByIndex<RequirementBlob>(index);
        }

        /// <summary>
        /// Builds a designated requirement: identifier equals Identifier, AND a certificate rule.
        /// Without a team certificate the anchor must match the signer's leaf thumbprint in
        /// lowercase. With one, a generic anchor and a developer-SDK certificate extension are
        /// required. When TeamId is set, the team certificate's extension must also exist and
        /// subject.OU must equal the team id read from that certificate.
        /// </summary>
        public RequirementBlob CreateRequirements(X509Certificate2 teamCertificate)
        {
            var requirementBlob = new RequirementBlob
            {
                Expression = new ExpressionOperand(ExpressionOperation.opAnd).And(new ExpressionOperand(ExpressionOperation.opIdent) { KeyString = Identifier })
            };

            if (teamCertificate == null) // if self signed
                requirementBlob.Expression.And(new ExpressionOperand(ExpressionOperation.opAnchorHash) { KeyMatch = MatchOperation.matchExists, KeyHashString = Signer.LeafCertificate.Thumbprint.ToLowerInvariant() });
            else {
                var certOp = requirementBlob.Expression.And(new ExpressionOperand(ExpressionOperation.opAppleGenericAnchor))
                        .And(new ExpressionOperand(ExpressionOperation.opCertGeneric) { KeyMatch = MatchOperation.matchEqual, Key = AppleCertificate.GetBytes(AppleCertificate.Extension.DeveloperSdk) });
                
                var teamId = AppleCertificate.GetCertificateTeamId(teamCertificate);

                if (!string.IsNullOrEmpty(TeamId)) {
                    var field = certOp.And(new ExpressionOperand(ExpressionOperation.opCertGeneric) { KeyMatch = MatchOperation.matchExists, Key = AppleCertificate.GetBytes(AppleCertificate.GetCertificateExtension(teamCertificate)) });
                    field.And(new ExpressionOperand(ExpressionOperation.opCertField) { KeyMatch = MatchOperation.matchExists, KeyString = "subject.OU", ValueMatch = MatchOperation.matchEqual, ValueString = teamId });
                }
            }

            return requirementBlob;
        }

        public Blob GetSignatureBlob()
        {
            return GetOrCreateBlob((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_BLOBWRAPPER, (uint)CodeSignSlotType.Signature);
        }

        /// <summary>
        /// Rebuilds the requirement set, the entitlement blobs and every code directory from
        /// current state. Requirements and entitlements are prepared first because the special-slot
        /// hashes computed inside each code directory read those cached blobs.
        /// </summary>
        public void GenerateBlobs()
        {
            if (Signer != null) {
                var teamCert = AppleCertificate.FindTeamCertificate(Signer.Certificates);

                // TeamId taken from the certificate replaces any value set earlier, and a null
                // team certificate leaves it unchanged.
                if (teamCert != null)
                    TeamId = AppleCertificate.GetCertificateTeamId(teamCert);

                Log.Report("Generating requirements set", new OrderedDictionary<string, object>{ { "teamId", TeamId } });

                var requirementBlob = CreateRequirements(teamCert);
                requirementBlob.Print();

                requirementSetBlob = new SuperBlob((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_REQUIREMENTS);
                requirementSetBlob.Add(requirementBlob, (uint)SecRequirementType.DesignatedRequirementType);

                // Hardened runtime is turned off when no team id is known, which also keeps
                // WriteCodeDirectory from setting the Runtime flag.
                if (EnableHardenedRuntime && string.IsNullOrEmpty(TeamId)) {
                    Log.Report("Hardened runtime disabled due to certificate missing team id", null);
                    EnableHardenedRuntime = false;
                }

                signatureFlags = 0;
            } else
                EnableHardenedRuntime = false;


            //Entitlements
            if (Entitlements != null) {
                // With hardened runtime, only the DER entitlements are kept and the XML
                // entitlement blob is removed from the superblob. Without it, both forms are built
                // from the same bytes.
                if (EnableHardenedRuntime) {
                    Remove((uint)CODE_SIGNATURE_MAGIC.CSMAGIC_EMBEDDED_ENTITLEMENTS, (uint)CodeSignSlotType.Entitlement);
                    entitlementBlob = null;
                } else
                    entitlementBlob = new EntitlementBlob(Entitlements, false);
                
                entitlementDerBlob = new EntitlementBlob(Entitlements, true);
            } else {
                // Without new entitlements, blobs kept from Read lose the keys that would grant
                // the AllowUnsigned exec-segment flag.
                var allowUnsignedKeys = SecCodeExecSegmentFlags.AllowUnsigned.ToDescriptionString().Split(",");
                
                foreach (var key in allowUnsignedKeys) {
                    entitlementBlob?.Plist.RemoveValue(key);
                    entitlementDerBlob?.Plist.RemoveValue(key);
                }
            }

            // Directories are written in ascending hash type order, and SHA-1 is skipped unless
            // legacy support is on.
            foreach (var hash in Hashes.OrderBy(h => h.Type)) {
                if (hash.Type == SecCodeSignatureHashType.SHA1 && !SupportLegacySha1)
                    continue;

                GetOrCreateCodeDirBlob(hash.Type).Data = BinaryWriterExtensions.WriteToArray(blobWriter => {
                    // Special hashes are recomputed here so they reflect the blobs prepared above
                    // before the directory is serialized.
                    hash.Special = GenerateSpecialHashes(hash.Name);

                    WriteCodeDirectory(blobWriter, hash);
                });
            }
            
            // Stores the cached blobs in their slots. Entries here may be null, for example the
            // entitlement blob under hardened runtime.
            Set(requirementSetBlob, (uint)CodeSignSlotType.Requirements);
            Set(entitlementBlob, (uint)CodeSignSlotType.Entitlement);
            Set(entitlementDerBlob, (uint)CodeSignSlotType.EntitlementDer);
        }

        /// <summary>
        /// Creates the CMS signature over the code directory returned by GetCodeDirectoryToSign and
        /// stores it in the blob-wrapper signature slot. It must run after GenerateBlobs so the
        /// digest matches the directory that is written.
        /// </summary>
        private void GenerateSignature()
        {
            byte[] messageDigest = GetCodeDirectoryToSign().ToSHA256();
            string messageDigestHash = HashAlgorithmName.SHA256.Name;

            Log.Report("Generating code signature");

            GetSignatureBlob().Data = BinaryWriterExtensions.WriteToArray(sigWriter =>
            {
                string algorithm = HashAlgorithmName.SHA256.Name;
                DerObjectIdentifier contentType = PkcsObjectIdentifiers.Data;

                Asn1EncodableVector cmsSignedAttributes = SignatureUtils.CreateCmsSignedAttributes(contentType, messageDigest);  // RFC5652#section-5.3

                Asn1EncodableVector unsignedAttributes = new Asn1EncodableVector();

                // Adds signed attributes that list the hash of each code directory, so every
                // directory, not only the one signed, is covered by the signature.
                if (SupportAppleCertExtension) {
                    cmsSignedAttributes.AddAll(new Asn1EncodableVector(
                        new Org.BouncyCastle.Asn1.Cms.Attribute(AppleCertificate.GetOid(AppleCertificate.Attributes.CodeDirectory), new DerSet(GetCodeDirectoryAsn1())),
                        new Org.BouncyCastle.Asn1.Cms.Attribute(AppleCertificate.GetOid(AppleCertificate.Attributes.CodeDirectoryHashes), new DerSet(new DerOctetString(GetCodeDirectoryPlist())))
                    ));
                }

                byte[] signature = Signer.GenerateSignature(algorithm, cmsSignedAttributes);

                // Only RFC 3161 timestamping is accepted. The timestamp counter-signs the
                // signature bytes produced just above.
                if (Signer.TimestampUri != null) {
                    if (Signer.TimestampFormat != TimestampFormat.RFC3161)
                        throw new NotSupportedException("Timestamp format not supported for source");

                    var counterSignature = Timestamp.GetCounterSignature(Signer.TimestampUri, signature, algorithm, Signer.TimestampFormat, "1.2.3.4.5.6", "XPCTimeStampingService/50001 CFNetwork/978.0.7 Darwin/18.5.0 (x86_64)");

                    if (counterSignature is { })
                        unsignedAttributes.AddAll(SignatureUtils.CreateCounterSignatureAttributes(counterSignature, Signer.TimestampFormat, null));
                }
                
                unsignedAttributes.Add(SignatureUtils.CreateAppVersionAttribute());

                if (DataStore != null)
                    unsignedAttributes.Add(SignatureUtils.CreateDataStoreAttribute(DataStore, true));
                
                sigWriter.Write(Signer.GenerateCmsSignature(contentType, signature, algorithm, messageDigest, messageDigestHash, cmsSignedAttributes, unsignedAttributes, null));
            });
        }

        /// <summary>
        /// Writes the superblob as it stands, without regenerating blobs or the signature as Write
        /// does.
        /// </summary>
        public void WriteBase(BinaryWriter writer)
        {
            base.Write(writer);
        }

        /// <summary>
        /// Regenerates all blobs and, when a signer is set, the signature before serializing, so
        /// the output reflects the current state of Hashes and entitlements.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            GenerateBlobs();

            if (Signer != null)
                GenerateSignature();
            
            base.Write(writer);
        }

        /// <summary>
        /// Checks the CMS signature with the signed code directory as its content, then the special
        /// hashes, then the code hashes, and throws at the first stage that fails.
        /// </summary>
        public void Verify()
        {
            Log.Report("Verifying code signature");

            var signedData = new CmsSignedData(new CmsProcessableByteArray(GetCodeDirectoryToSign()), GetSignatureBlob().Data);

            SignatureUtils.VerifyCmsSignature(signedData);

            if (!VerifySpecialHashes())
                throw new InvalidDataException("Special hashes do not match");
            
            if (!VerifyCodeHashes())
                throw new InvalidDataException("Code hashes do not match");
        }

        /// <summary>
        /// Recomputes each algorithm's special hashes from the cached blobs and delegates and
        /// compares them with those read. It logs every mismatch rather than stopping at the first,
        /// and algorithms with no special slots are skipped.
        /// </summary>
        private bool VerifySpecialHashes()
        {
            bool verified = true;

            foreach (var hash in Hashes) {
                if (hash.Special.Count == 0)
                    continue;

                Log.Report("Verifying special hashes", new OrderedDictionary<string, object>{ { "algorithm", hash.Name } });

                var computedSpecialHashes = GenerateSpecialHashes(hash.Name);

                if (computedSpecialHashes.Count != hash.Special.Count) {
                    Log.Report(LogMessageType.Error, "Mismatch in special hash count", new OrderedDictionary<string, object> { { "expectedCount", hash.Special.Count }, { "actualCount", computedSpecialHashes.Count } });
                    verified = false;
                    continue;
                }

                // Gaps are filled with the empty hash, matching how WriteCodeDirectory writes null
                // slots.
                for (int i = 0; i < computedSpecialHashes.Count; i++) 
                    computedSpecialHashes[i] ??= EmptyHash.GetBytes(hash.Name);

                for (int i = 0; i < hash.Special.Count; i++) {
                    if (i == 4 || i == 6)
                        continue;
                    if (!hash.Special[i].SequenceEqual(computedSpecialHashes[i])) {
                        Log.Report(LogMessageType.Error, "Special hash mismatch", new OrderedDictionary<string, object> { { "index", i }, { "hash", hash.Name } });
                        verified = false;
                    }
                }
            }

            return verified;
        }

        /// <summary>
        /// Compares stored page hashes with hashes computed from the code, page by page, logging
        /// each mismatch. ActualCode from ComputeVerificationHashes is used when present; otherwise
        /// the delegate is called with a null stream.
        /// </summary>
        private bool VerifyCodeHashes()
        {
            bool verified = true;

            foreach (var hash in Hashes) {
                if (hash.Code.Count == 0)
                    continue;

                Log.Report("Verifying code hashes", new OrderedDictionary<string, object> { { "algorithm", hash.Name } });

                var computedCodeHashes = hash.ActualCode.Count > 0 ? hash.ActualCode : GetCodeHashes(hash.Name, PageSize, hash.CodeLimit, null);

                // A different page count means the code limit or page size differs, so per-page
                // comparison is skipped for that algorithm.
                if (computedCodeHashes.Count != hash.Code.Count) {
                    Log.Report(LogMessageType.Error, "Mismatch in code hash count", new OrderedDictionary<string, object> { { "expectedCount", hash.Code.Count }, { "actualCount", computedCodeHashes.Count } });
                    verified = false;
                    continue;
                }

                for (int i = 0; i < hash.Code.Count; i++) {
                    if (!hash.Code[i].SequenceEqual(computedCodeHashes[i])) {
                        Log.Report(LogMessageType.Error, "Code hash mismatch", new OrderedDictionary<string, object> { { "index", i }, { "hash", hash.Name } });
                        verified = false;
                    }
                }
            }
            return verified;
        }
    }
}
