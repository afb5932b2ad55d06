using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Solid.Common;

namespace Solid.MachO
{
    // Code signing magic numbers (big-endian in the file)
    public enum CODE_SIGNATURE_MAGIC : uint
    {
        CSMAGIC_REQUIREMENT = 0xfade0c00,
        CSMAGIC_REQUIREMENTS = 0xfade0c01,
        CSMAGIC_CODEDIRECTORY = 0xfade0c02,
        /// <summary>
        /// The superblob that holds the other blobs, each indexed by a CodeSignSlotType.
        /// </summary>
        CSMAGIC_EMBEDDED_SIGNATURE = 0xfade0cc0,
        CSMAGIC_EMBEDDED_ENTITLEMENTS = 0xfade7171,
        CSMAGIC_EMBEDDED_DER_ENTITLEMENTS = 0xfade7172,
        CSMAGIC_BLOBWRAPPER = 0xfade0b01,
    }

    // Slots of the embedded signature; 1..7 are the special slots of the code directory, each once, in this order
    public enum CodeSignSlotType : uint
    {
        CodeDir = 0,
        Info = 1,
        Requirements = 2,
        ResourceDir = 3,
        Application = 4,
        Entitlement = 5,
        RepSpecific = 6,
        EntitlementDer = 7,
        /// <summary>
        /// Alternate code directories take slots counting up from 0x1000.
        /// </summary>
        AlternateCodeDirectory = 0x1000,
        Signature = 0x10000,
    }

    public enum CODE_DIRECTORY_VERSION : uint
    {
        Scatter = 0x20100,
        TeamId = 0x20200,
        CodeLimit64 = 0x20300,
        ExecSegment = 0x20400,
        /// <summary>
        /// Runtime and PreEncrypt share 0x20500, so ToString on that value may give either name,
        /// and a switch cannot tell them apart.
        /// </summary>
        Runtime = 0x20500,
        PreEncrypt = 0x20500,
    }

    /// <summary>
    /// Flag values are combined bitwise within one 32-bit field.
    /// </summary>
    [Flags]
    public enum CODE_SIGNATURE_FLAGS : uint
    {
        Valid = 0x1,
        Adhoc = 0x2,
        GetTaskAllow = 0x4,
        Installer = 0x8,
        ForcedLibraryValidation = 0x10,
        InvalidAllowed = 0x20,
        Hard = 0x100,
        Kill = 0x200,
        CheckExpiration = 0x400,
        Restrict = 0x800,
        Enforcement = 0x1000,
        RequireLibraryValidation = 0x2000,
        Runtime = 0x10000,
        LinkerSigned = 0x20000,
    }

    // The code directory after its magic and length (big-endian)
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CODE_DIRECTORY
    {
        [Endian(Endianness.BigEndian)] public CODE_DIRECTORY_VERSION Version;
        [Endian(Endianness.BigEndian)] public CODE_SIGNATURE_FLAGS Flags;
        /// <summary>
        /// Offset from the start of the code directory to code slot 0; special slots lie before it
        /// at negative indices.
        /// </summary>
        [Endian(Endianness.BigEndian)] public uint HashOffset;
        [Endian(Endianness.BigEndian)] public uint IdentOffset;
        [Endian(Endianness.BigEndian)] public uint SpecialSlots;
        [Endian(Endianness.BigEndian)] public uint CodeSlots;
        [Endian(Endianness.BigEndian)] public uint CodeLimit;
        /// <summary>
        /// Single-byte fields need no byte order; Pack = 1 keeps them unpadded between the 32-bit
        /// fields.
        /// </summary>
        public byte HashSize;
        public SecCodeSignatureHashType HashType;
        public byte Platform;
        /// <summary>
        /// Holds a power of two, e.g. 12 means 4096-byte pages.
        /// </summary>
        public byte PageSize;
        [Endian(Endianness.BigEndian)] public uint Spare2;

        public void Print()
        {
            StructurePrinter.Print(this);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCATTER
    {
        [Endian(Endianness.BigEndian)] public uint Count;
        [Endian(Endianness.BigEndian)] public uint Base;
        [Endian(Endianness.BigEndian)] public ulong TargetOffset;
        [Endian(Endianness.BigEndian)] public ulong Spare;

        public void Print()
        {
            StructurePrinter.Print(this);
        }
    }

    public struct VERSION32
    {
        public uint Data;

        public VERSION32(uint data)
        {
            Data = data;
        }

        public VERSION32(uint major, uint minor, uint patch)
        {
            // Minor and patch get eight bits each and are not masked, so they must stay below 256;
            // 10.15.2 gives 0x000A0F02.
            Data = (major << 16) | (minor << 8) | patch;
        }
    }

    // The descriptions are the entitlement keys that set each flag
    [Flags]
    public enum SecCodeExecSegmentFlags : ulong
    {
        [Description("")] MainBinary = 0x1,
        /// <summary>
        /// Either of the comma-separated keys sets this flag.
        /// </summary>
        [Description("get-task-allow,com.apple.security.get-task-allow")] AllowUnsigned = 0x10,
        [Description("run-unsigned-code")] Debugger = 0x20,
        [Description("dynamic-codesigning")] Jit = 0x40,
        [Description("com.apple.private.skip-library-validation")] SkipLibraryValidation = 0x80,
        [Description("com.apple.private.amfi.can-load-cdhash")] CanLoadCdhash = 0x100,
        [Description("com.apple.private.amfi.can-execute-cdhash")] CanExecCdhash = 0x200,
    }

    public enum SecRequirementType : uint
    {
        HostRequirementType = 1,
        GuestRequirementType = 2,
        DesignatedRequirementType = 3,
        LibraryRequirementType = 4,
        PluginRequirementType = 5,
    }

    public enum ExpressionOperation : uint
    {
        opFalse = 0,
        opTrue = 1,
        opIdent = 2,
        opAppleAnchor = 3,
        opAnchorHash = 4,
        opInfoKeyValue = 5,
        opAnd = 6,
        opOr = 7,
        opCDHash = 8,
        opNot = 9,
        opInfoKeyField = 10,
        opCertField = 11,
        opTrustedCert = 12,
        opTrustedCerts = 13,
        opCertGeneric = 14,
        opAppleGenericAnchor = 15,
        opEntitlementField = 16,
        opCertPolicy = 17,
        opNamedAnchor = 18,
        opNamedCode = 19,
    }

    // Also the certificate slot of an expression (0 leaf, 1 first intermediate, -1 root)
    public enum MatchOperation : uint
    {
        matchExists = 0,
        matchEqual = 1,
        matchContains = 2,
        matchBeginsWith = 3,
        matchEndsWith = 4,
        matchLessThan = 5,
        matchGreaterThan = 6,
        matchLessEqual = 7,
        matchGreaterEqual = 8,
    }

    // BouncyCastle Asn1Tags class values
    public enum TAG_CLASS
    {
        /// <summary>
        /// OR-ed with a tag number to form an identifier byte, e.g. CONTEXT_SPECIFIC with tag 0
        /// gives 0x80.
        /// </summary>
        APPLICATION = 0x40,
        CONTEXT_SPECIFIC = 0x80,
    }

    public enum DER_TAGS
    {
        /// <summary>
        /// With the constructed bit 0x20 added, a sequence is encoded as 0x30.
        /// </summary>
        SEQUENCE = 16,
    }
}
