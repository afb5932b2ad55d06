/*
 * Implements listing, metadata, reading, saving and deleting for locations that resolve to local
 * file-system paths through Uri.LocalPath. List walks a directory tree, filters hidden and system
 * entries, and pages with a start-after URI and a limit. Info builds a UriInfo from file or
 * directory attributes and validates symbolic link chains. ToReadableStream, Save and Delete act
 * directly on the path. An absent location raises FileNotFoundException, except in Delete, which
 * ignores a missing directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Solid.Common.Extensions;
using Solid.Common.Logging;
using Solid.Common.IO;

namespace Solid.Common.Uris;

internal class UriFile
{
    internal static void List(Uri location, List<UriInfo> uris, UriListFlag flags, Uri? startAfter, int limit)
    {
        if (!Directory.Exists(location.LocalPath))
            throw new FileNotFoundException("Location not found", location.OriginalString);

        var topLevel = new DirectoryInfo(location.LocalPath);
        // For paging, when startAfter is given, every entry is skipped until one whose AbsoluteUri
        // matches it ignoring case, and that matching entry is skipped too; e.g. with entries a,
        // b, c and startAfter b, only c is added.
        var startFound = startAfter == null;

        topLevel.Enumerate(true, dir =>
        {
            // The top-level directory itself is never filtered as hidden or system, so listing a
            // hidden folder still works.
            if (dir != topLevel)
            {
                if (!flags.HasFlag(UriListFlag.IncludeHidden) && dir.IsHidden()) return false;
                if (!flags.HasFlag(UriListFlag.IncludeSystem) && dir.IsSystem()) return false;
            }

            // A symbolic-link directory is recorded as a single entry and its callback returns
            // false; only ordinary directories that pass the filters return true.
            if (dir.IsSymbolic())
            {
                var uri = new Uri(dir.FullName).Info(false);

                if (!startFound)
                {
                    if (uri.Location.AbsoluteUri.Equals(startAfter!.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                        startFound = true;

                    return false;
                }

                lock (uris)
                {
                    uris.Add(uri);

                    // A limit of zero or less means no limit.
                    if (limit > 0 && uris.Count >= limit)
                        return false;
                }

                return false;
            }
            return true;
        }, fileItem =>
        {
            // Hidden or system files are skipped by returning true, so the walk carries on past
            // them.
            if (!flags.HasFlag(UriListFlag.IncludeHidden) && fileItem.IsHidden()) return true;
            if (!flags.HasFlag(UriListFlag.IncludeSystem) && fileItem.IsSystem()) return true;

            var uri = new Uri(fileItem.FullName).Info(false);

            if (!startFound)
            {
                if (uri.Location.AbsoluteUri.Equals(startAfter!.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                    startFound = true;

                return true;
            }

            if (startFound)
            {
                lock (uris)
                {
                    uris.Add(uri);

                    // The file callback returns false only here, once the list holds limit
                    // entries.
                    if (limit > 0 && uris.Count >= limit)
                        return false;
                }
            }

            return true;
        });
    }

    internal static UriInfo Info(Uri location, bool allowDirectory)
    {
        var attributes = AttributeFlag.None;

        // Directories take this branch; they report length 0 and always carry the Directory flag.
        if (!File.Exists(location.LocalPath))
        {
            if (!Directory.Exists(location.LocalPath))
                throw new FileNotFoundException("Location not found", location.OriginalString);

            var dirInfo = new DirectoryInfo(location.LocalPath);

            if (dirInfo.IsSymbolic())
            {
                var link = dirInfo;

                // Resolve the symlink chain: raise FileNotFoundException for dangling links
                // and NotSupportedException for empty-directory targets.
                while (link.IsSymbolic())
                {
                    // A link target may be relative, so it is combined with the link's parent
                    // directory and normalised, and the loop follows chained links until it
                    // reaches a non-link.
                    var target = new DirectoryInfo(
                        Path.GetFullPath(Path.Combine(link.Parent!.FullName, link.LinkPath()!))
                    );

                    if (!target.Exists)
                        throw new FileNotFoundException("Symbolic link doesn't exist for " + link.FullName, target.FullName);

                    // A target counts as blank when no file exists anywhere beneath it, even if it
                    // holds empty subdirectories.
                    if (Directory.GetFiles(target.FullName, "*.*", SearchOption.AllDirectories).Length == 0)
                        throw new NotSupportedException("Symbolic link to blank directory not supported (" + link.FullName + ")");

                    link = target;
                }
            }

            // Attributes and Link describe the link itself, not the resolved target; the loop
            // above only validates the chain.
            if (dirInfo.IsReadOnly())
                attributes |= AttributeFlag.ReadOnly;

            if (dirInfo.IsExecutable())
                attributes |= AttributeFlag.Executable;

            // A symbolic-link directory is accepted even when allowDirectory is false.
            if (!allowDirectory && !dirInfo.IsSymbolic())
                throw new FileNotFoundException("Path is a directory, not a file", location.OriginalString);

            return new UriInfo(location, 0,
                dirInfo.LastWriteTimeUtc.ToUnixTime(),
                attributes | (dirInfo.IsSymbolic() ? AttributeFlag.SymLink : AttributeFlag.None) | AttributeFlag.Directory,
                dirInfo.LinkPath()
            );
        }

        var fileInfo = new FileInfo(location.LocalPath);

        // Resolve the symlink chain: raise FileNotFoundException for dangling links.
        if (fileInfo.IsSymbolic())
        {
            var link = fileInfo;

            while (link.IsSymbolic())
            {
                var target = new FileInfo(
                    Path.GetFullPath(Path.Combine(link.Directory!.FullName, link.LinkPath()!))
                );

                if (!target.Exists)
                    throw new FileNotFoundException("Symbolic link doesn't exist for " + link.FullName, target.FullName);

                link = target;
            }
        }

        if (fileInfo.IsReadOnly)
            attributes |= AttributeFlag.ReadOnly;

        if (fileInfo.IsExecutable())
            attributes |= AttributeFlag.Executable;

        // Symbolic-link files report length 0 and their immediate link text rather than the
        // target's size.
        if (fileInfo.IsSymbolic())
            return new UriInfo(location, 0,
                fileInfo.LastWriteTimeUtc.ToUnixTime(),
                attributes | AttributeFlag.SymLink,
                fileInfo.LinkPath()
            );

        if (!File.Exists(location.LocalPath))
            throw new FileNotFoundException(location.OriginalString);

        return new UriInfo(location, fileInfo.Length,
            fileInfo.LastWriteTimeUtc.ToUnixTime(),
            attributes,
            null
        );
    }

    internal static UriStream ToReadableStream(Uri location, long startPosition)
    {
        if (!File.Exists(location.LocalPath))
            throw new FileNotFoundException("Location not found", location.OriginalString);

        var attributes = AttributeFlag.None;
        var fileInfo = new FileInfo(location.LocalPath);

        if (fileInfo.IsReadOnly)
            attributes |= AttributeFlag.ReadOnly;

        if (fileInfo.IsExecutable())
            attributes |= AttributeFlag.Executable;

        // startPosition is applied by seeking the file stream; zero or a negative value leaves it
        // at the start.
        var uriStream = new UriStream(File.OpenRead(location.LocalPath), fileInfo.Length, location, null);

        if (startPosition > 0)
            uriStream.Position = startPosition;

        return uriStream;
    }

    internal static void Save(Uri location, Stream inputStream)
    {
        var fullPath = Path.GetDirectoryName(location.LocalPath);

        Directory.CreateDirectory(fullPath!);

        // File.Create overwrites any existing file, and missing parent directories are created
        // first; the input is copied from its current position to its end.
        using var newFile = File.Create(location.LocalPath);

        inputStream.CopyTo(newFile);
        newFile.Close();
    }

    private static bool IsHResultDirectoryNotEmpty(int hresult)
    {
        return AppConstants.Platform switch
        {
            PlatformID.Unix => hresult == 39, // ENOTEMPTY
            PlatformID.MacOSX => hresult == 66, // ENOTEMPTY
            _ => hresult == -2147024751, // 0x80070091 ERROR_DIR_NOT_EMPTY
        };
    }

    internal static void Delete(Uri location)
    {
        try
        {
            // Is this a directory?
            if (location.AbsolutePath.EndsWith('/'))
            {
                Directory.Delete(location.LocalPath);
            }
            else
            {
                File.Delete(location.LocalPath);
            }
        }
        catch (DirectoryNotFoundException) { }
        catch (IOException ex)
        {
            if (!location.AbsolutePath.EndsWith('/'))
                throw;

            if (!IsHResultDirectoryNotEmpty(ex.HResult))
                throw;
        }
    }
}
