/*
 * Describes one file under a bundle as CodeResources seals it, and checks it against the disk.
 * Populate fills the seal from the file at Root plus RelativePath. ToDictionary and
 * FromKeyValuePair turn a seal into a plist-style entry and back, and Clone strips the nested-code
 * fields for the version 1 list. Verify rebuilds a seal from disk under another root and compares
 * it with this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Solid.Common.Extensions;

namespace Solid.MachO
{
    /// <summary>
    /// A file sealed by CodeResources: its hashes (SHA-1, SHA-256), a symlink target, or for nested code
    /// (a bundle, a signed Mach-O file) the cdhash and designated requirement of its signature.
    /// </summary>
    public class ResourceFile
    {
        public string Root;
        public string RelativePath;
        public byte[] Hash;
        public byte[] Hash2;
        public bool Optional;
        public string Symlink;
        public byte[] CdHash;
        public string Requirement;

        public ResourceFile(string root, string relativePath)
        {
            Root = root;
            RelativePath = relativePath;
        }

        /// <summary>
        /// A null root, as FromKeyValuePair leaves it, makes the path relative to the current
        /// directory.
        /// </summary>
        public string SourcePath => Path.Combine(Root ?? string.Empty, RelativePath);

        // false for entries that are not sealed (directories that are not signed bundles, missing files)
        public bool Populate()
        {
            var info = new FileInfo(SourcePath);
            // Checked first, so a symlink to a directory or to a Mach-O file is sealed as a link
            // and not followed.
            if (info.LinkTarget != null)
            {
                Symlink = info.LinkTarget;
                return true;
            }

            if (Directory.Exists(SourcePath))
            {
                if (!AppBundle.IsValidExtension(SourcePath))
                {
                    return false;
                }
                // A nested bundle is sealed by the signature of its main executable. Read failures
                // here are not caught, unlike the plain-file case below.
                var nested = new Universal(new AppBundleInfo(SourcePath).ExecutablePath, null);
                CdHash = nested.GetCdHash();
                Requirement = nested.GetDesignatedRequirement();
                return CdHash != null;
            }

            if (!File.Exists(SourcePath))
            {
                return false;
            }

            var data = File.ReadAllBytes(SourcePath);
            Hash = data.ToSHA1();
            Hash2 = data.ToSHA256();

            if (MachO.IsValid(SourcePath))
            {
                try
                {
                    var nested = new Universal(SourcePath, null);
                    CdHash = nested.GetCdHash();
                    Requirement = nested.GetDesignatedRequirement();
                }
                catch (InvalidDataException)
                {
                    // not readable as signed code: sealed by its hashes
                }
            }
            return true;
        }

        // The version 1 list has no nested code
        public ResourceFile Clone(bool nested)
        {
            // MemberwiseClone is shallow, so the hash arrays are shared with the original.
            var file = (ResourceFile)MemberwiseClone();
            if (!nested)
            {
                file.CdHash = null;
                file.Requirement = null;
            }
            return file;
        }

        public Dictionary<string, object> ToDictionary(bool isVersion2)
        {
            var dict = new Dictionary<string, object>();
            if (!isVersion2)
            {
                // Version 1 entries are bare hashes, so symlinks and nested bundles, which have
                // none, yield null.
                if (Hash == null)
                {
                    return null;
                }
                dict.Add("hash", Hash);
            }
            else if (Symlink != null)
            {
                // In version 2 the first kind that applies wins: a symlink, then nested code, then
                // plain hashes.
                dict.Add("symlink", Symlink);
            }
            else if (CdHash != null)
            {
                dict.Add("cdhash", CdHash);
                dict.Add("requirement", Requirement ?? string.Empty);
            }
            else
            {
                dict.Add("hash", Hash);
                dict.Add("hash2", Hash2);
            }
            if (Optional)
            {
                dict.Add("optional", true);
            }
            return dict;
        }

        public static ResourceFile FromKeyValuePair(KeyValuePair<string, object> pair, bool isVersion2)
        {
            var file = new ResourceFile(null, pair.Key);
            // A bare data value is the version 1 form. Any other non-dictionary value leaves only
            // the path set.
            if (pair.Value is byte[] hash)
            {
                file.Hash = hash;
            }
            else if (pair.Value is Dictionary<string, object> dict)
            {
                file.Hash = dict.GetValueOrDefault("hash") as byte[];
                file.Hash2 = dict.GetValueOrDefault("hash2") as byte[];
                file.CdHash = dict.GetValueOrDefault("cdhash") as byte[];
                file.Requirement = dict.GetValueOrDefault("requirement") as string;
                file.Symlink = dict.GetValueOrDefault("symlink") as string;
                // Only a boxed true counts; a missing key or any other value gives false.
                file.Optional = dict.GetValueOrDefault("optional") is true;
            }
            return file;
        }

        public bool Verify(string root)
        {
            var actual = new ResourceFile(root, RelativePath);
            if (!actual.Populate())
            {
                // A file that is missing, or that is a directory but not a bundle, passes only
                // when marked optional.
                return Optional;
            }
            // Each recorded field is checked only if set, so a version 1 seal compares just the
            // SHA-1 hash. A null actual field becomes an empty array, so the check fails rather
            // than throwing. The requirement is not compared.
            return (Hash == null || Hash.SequenceEqual(actual.Hash ?? Array.Empty<byte>())) &&
                (Hash2 == null || Hash2.SequenceEqual(actual.Hash2 ?? Array.Empty<byte>())) &&
                (CdHash == null || CdHash.SequenceEqual(actual.CdHash ?? Array.Empty<byte>())) &&
                (Symlink == null || Symlink == actual.Symlink);
        }
    }
}
