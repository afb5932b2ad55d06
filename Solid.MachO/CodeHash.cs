/*
 * Holds hash slot lists for one code-signature hash type, with the digest size and name derived
 * from that type.
 */
using System.Collections.Generic;

using Solid.Common.Extensions;
using System;
namespace Solid.MachO
{
    public class CodeHash
    {
        public List<byte[]> Special = new List<byte[]>();

        public List<byte[]> Code = new List<byte[]>();
        public List<byte[]> ActualCode = new List<byte[]>();

        public long CodeLimit;

        public SecCodeSignatureHashType Type;

        public CodeHash(SecCodeSignatureHashType type)
        {
            Type = type;
        }

        public CodeHash(string type)
        {
            // Parses the type from its description string, the same text that Name returns.
            Type = type.FromDescriptionString<SecCodeSignatureHashType>();
        }

        /// <summary>
        /// Digest length in bytes; 0 for any type other than SHA1 or SHA256.
        /// </summary>
        public byte Size => Type switch
        {
            SecCodeSignatureHashType.SHA1 => 20,
            SecCodeSignatureHashType.SHA256 => 32,
            _ => 0,
        };

        public string Name => Type.ToDescriptionString();
    }
}
