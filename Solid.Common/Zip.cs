/*
 * Writes a directory tree into a zip archive with SharpZipLib. WalkDirectory enumerates visible
 * entries and reports paths relative to the source directory with forward slashes. AddDirectory
 * stores regular files with their contents, and stores every symbolic link, whether to a file or a
 * directory, as a Unix symlink entry whose data is the link text. CreateFromDirectory opens the
 * archive file and drives AddDirectory at maximum compression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;

namespace Solid.Common;

public static class Zip
{
    private delegate void fileWalkDelegate(FileInfo source, string fileNameInZip);

    private delegate void dirWalkDelegate(DirectoryInfo source, string dirNameInZip);
    
    /// <summary>
    /// The Unix mode sits in the upper 16 bits of the zip external attributes, which is where
    /// extractors that honour Unix modes look for the symlink type.
    /// </summary>
    private const int UnixSymlinkAttributes = unchecked((int)0xA1FF0000); // symlink(0o120000) | 0o777

    private static void WalkDirectory(DirectoryInfo source, string? wildcardMask, fileWalkDelegate walkDelegate, dirWalkDelegate? dirDelegate = null)
    {
        var sourceDir = source.FullName.FixSlash();

        source.Enumerate(true, info =>
        {
            // The source directory itself must pass so that the walk can enter it.
            if (string.Compare(info.FullName.FixSlash(), sourceDir) == 0) return true;
            if (!info.IsVisible()) return false;

            // Symbolic-link directories are reported to dirDelegate and not entered, and the
            // wildcard mask is not applied to them.
            if (info.IsSymbolic())
            {
                if (dirDelegate != null)
                {
                    var relativeDir = info.FullName[sourceDir.Length..].Replace('\\', '/');
                    dirDelegate.Invoke(info, relativeDir);
                }

                return false;
            }

            return true;
        }, info =>
        {
            if (!info.IsVisible()) return;

            // The relative path is what follows the source directory in the full name, with
            // backslashes turned into forward slashes; a null mask accepts every file.
            var relativePath = info.FullName[sourceDir.Length..].Replace('\\', '/');

            if (wildcardMask == null || relativePath.CompareWildcards(wildcardMask, true))
                walkDelegate.Invoke(info, relativePath);
        });
    }

    private static void AddFile(ZipOutputStream zipStream, FileInfo source, string fileNameInZip)
    {
        // Size is set from the file length on disk before PutNextEntry.
        var entry = new ZipEntry(fileNameInZip)
        {
            DateTime = source.LastWriteTime,
            Size = source.Length
        };

        zipStream.PutNextEntry(entry);

        Log.Report("Bundling file", new OrderedDictionary<string, object?>
        {
            { "path", fileNameInZip },
            { "size", source.Length }
        });

        var buffer = new byte[4096];

        using (var fileStream = File.OpenRead(source.FullName))
        {
            StreamUtils.Copy(fileStream, zipStream, buffer);
        }

        zipStream.CloseEntry();
    }

    private static void AddSymlink(ZipOutputStream zipStream, string entryName, string linkTarget)
    {
        // The entry data is the link text as UTF-8, not the target file's contents.
        var data = Encoding.UTF8.GetBytes(linkTarget);

        var entry = new ZipEntry(entryName)
        {
            HostSystem = (int)HostSystemID.Unix,
            ExternalFileAttributes = UnixSymlinkAttributes,
            Size = data.Length
        };

        zipStream.PutNextEntry(entry);
        zipStream.Write(data, 0, data.Length);
        zipStream.CloseEntry();
    }

    public static void AddDirectory(ZipOutputStream zipStream, DirectoryInfo source, string? wildcardMask, string pathPrefix = "")
    {
        WalkDirectory(source, wildcardMask, (info, fileNameInZip) =>
        {
            if (info.IsSymbolic())
                AddSymlink(zipStream, pathPrefix + fileNameInZip, info.LinkPath()!);
            else
                AddFile(zipStream, info, pathPrefix + fileNameInZip);
        }, (info, dirNameInZip) =>
        {
            AddSymlink(zipStream, pathPrefix + dirNameInZip, info.LinkPath()!);
        });
    }

    public static void CreateFromDirectory(string sourceDir, string destinationArchive, bool includeBaseDirectory = false)
    {
        var sourceDirectory = new DirectoryInfo(sourceDir);

        if (!sourceDirectory.Exists)
            throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);

        // FileMode.Create replaces any existing archive. zipOutput is disposed before zipStream,
        // which completes the archive before the file closes.
        using var zipStream = new FileStream(destinationArchive, FileMode.Create);
        using var zipOutput = new ZipOutputStream(zipStream);

        zipOutput.SetLevel(9);

        // With includeBaseDirectory, entries are placed under the source folder name, e.g. "src/"
        // followed by each relative path.
        var pathPrefix = includeBaseDirectory ? $"{sourceDirectory.Name}/" : "";

        AddDirectory(zipOutput, sourceDirectory, null, pathPrefix);
    }
}
