/*
 * Extension methods that query and change a file's attributes, resolve and copy symbolic links,
 * and hash file contents. Attribute queries read FileInfo.Attributes directly. Execute bits, link
 * detection, link targets and link copying switch on AppConstants.Platform: Unix and MacOSX go to
 * Mono.Unix calls or the cp tool, and other platforms go to FileAttributes, SymLink or
 * FileInfo.CopyTo. The hash helpers all funnel into ToHash, which streams the file through a
 * HashAlgorithm chosen by name, and ToHashString turns those bytes into uppercase hex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Mono.Unix;
using Solid.Common.Win32;

namespace Solid.Common.Extensions
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// Compared in IsExecutable against the attribute value after it is widened from int to
        /// long; the int is sign-extended, so when its top bit is set the AND still yields exactly
        /// this mask.
        /// </summary>
        public const long ExecuteAttribute = 0x80000000;

        public static bool IsVisible(this FileInfo Source)
        {
            return !IsHidden(Source);
        }

        public static bool IsHidden(this FileInfo Source)
        {
            return Source.Attributes.HasFlag(FileAttributes.Hidden);
        }

        public static bool IsDirectory(this FileInfo Source)
        {
            return Source.Attributes.HasFlag(FileAttributes.Directory);
        }

        public static bool IsSystem(this FileInfo Source)
        {
            return Source.Attributes.HasFlag(FileAttributes.System);
        }

        public static bool IsReadOnly(this FileInfo Source)
        {
            return Source.Attributes.HasFlag(FileAttributes.ReadOnly);
        }

        private static void SetExecutableAttributeMono(this FileInfo Source)
        {
            UnixFileInfo fileInfo = new UnixFileInfo(Source.FullName);
            // Adds execute for user, group and others while keeping every existing permission bit;
            // assigning the property applies the combined mode to the file.
            fileInfo.FileAccessPermissions =
                fileInfo.FileAccessPermissions |
                FileAccessPermissions.OtherExecute |
                FileAccessPermissions.GroupExecute |
                FileAccessPermissions.UserExecute;
        }

        public static void SetExecutableAttribute(this FileInfo Source)
        {
            // Only Unix and MacOSX change anything; on any other platform the call does nothing.
            switch (AppConstants.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    Source.SetExecutableAttributeMono();
                    break;
            }
        }

        private static bool IsExecutableMono(this FileInfo Source)
        {
            var fileInfo = new UnixFileInfo(Source.FullName);
            // Any one of the three execute bits is enough, so a file executable only by others
            // still reports true.
            if (fileInfo.FileAccessPermissions.HasFlag(FileAccessPermissions.UserExecute)
                || fileInfo.FileAccessPermissions.HasFlag(FileAccessPermissions.GroupExecute)
                || fileInfo.FileAccessPermissions.HasFlag(FileAccessPermissions.OtherExecute)
               )
                return true;
            return false;
        }

        public static bool IsExecutable(this FileInfo Source)
        {
            switch (AppConstants.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    if (Source.IsExecutableMono())
                        return true;
                    break;
            }
            // Reached on Unix and MacOSX when no execute bit was found, and always on other
            // platforms; true only when every bit of ExecuteAttribute is set in the attributes.
            return (((int) Source.Attributes) & ExecuteAttribute) == ExecuteAttribute;
        }

        private static bool IsSymbolicMono(this FileInfo Source)
        {
            // UnixSymbolicLinkInfo describes the path itself rather than what it points to, so a
            // link reports SymbolicLink here instead of its target's type.
            var fileInfo = new UnixSymbolicLinkInfo(Source.FullName);
            if (fileInfo.FileType == FileTypes.SymbolicLink)
                return true;
            return false;
        }

        public static bool IsSymbolic(this FileInfo Source)
        {
            // A reparse point counts as a link on any platform, before the platform check runs.
            if (Source.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return true;
            switch (AppConstants.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    if (Source.IsSymbolicMono())
                        return true;
                    break;
            }
            return false;
        }

        private static string LinkPathMono(this FileInfo Source)
        {
            var fileInfo = new UnixSymbolicLinkInfo(Source.FullName);
            // ContentsPath is the target text stored in the link, which can be relative to the
            // link's directory.
            return fileInfo.ContentsPath;
        }

        public static string LinkPath(this FileInfo Source)
        {
            switch (AppConstants.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    return Source.LinkPathMono();
                default:
                    return SymLink.GetTarget(Source.FullName);
            }
        }

        public static bool CopyLinkToBsd(this FileInfo Source, FileInfo Target)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            Boolean success = false;
            startInfo.FileName = "/bin/cp";
            startInfo.UseShellExecute = false;
            // -R copies recursively and -P copies symbolic links as links instead of following
            // them, so the target becomes a link with the same contents.
            startInfo.ArgumentList.Add("-RP");
            startInfo.ArgumentList.Add(Source.FullName);
            startInfo.ArgumentList.Add(Target.FullName);
            // Blocks until cp finishes; only exit code 0 counts as success, and any other code
            // returns false rather than throwing.
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            if (process.ExitCode == 0)
                success = true;
            process.Close();
            return success;
        }

        public static bool CopyLinkTo(this FileInfo Source, FileInfo Target)
        {
            switch (AppConstants.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    return Source.CopyLinkToBsd(Target);
                default:
                    // Outside Unix and MacOSX the file's contents are copied. Success is reported
                    // unless CopyTo throws, for example when Target already exists.
                    Source.CopyTo(Target.FullName);
                    return true;
            }
        }

        public static byte[] ToSHA1(this FileInfo Source)
        {
            return Source.ToHash("SHA1");
        }

        public static string ToSHA1String(this FileInfo Source)
        {
            return Source.ToHashString("SHA1");
        }

        public static byte[] ToSHA256(this FileInfo Source)
        {
            return Source.ToHash("SHA256");
        }

        public static string ToSHA256String(this FileInfo Source)
        {
            return Source.ToHashString("SHA256");
        }

        public static byte[] ToHash(this FileInfo Source, string Algorithm)
        {
            // The file is opened read-only with FileShare.Read, so other readers may keep it open
            // during hashing but writers are refused; both the stream and the algorithm are
            // disposed after ComputeHash.
            using (FileStream fileStream = new FileStream(Source.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (HashAlgorithm hashAlgorithm = HashAlgorithm.Create(Algorithm))
                    return hashAlgorithm.ComputeHash(fileStream);
        }

        public static string ToHashString(this FileInfo Source, string Algorithm)
        {
            var hash = Source.ToHash(Algorithm);

            var stringBuilder = new StringBuilder(hash.Length);

            foreach (byte hashSegment in hash)
            {
                // Each byte becomes two uppercase hex digits, so 0x0A gives "0A" and a 20-byte
                // SHA1 hash gives a 40-character string.
                stringBuilder.AppendFormat("{0:X2}", hashSegment);
            }

            return stringBuilder.ToString();
        }
    }
}
