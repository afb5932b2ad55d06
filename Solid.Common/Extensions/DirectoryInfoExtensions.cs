using System;
using System.IO;
using Mono.Unix;
using Solid.Common.Win32;

namespace Solid.Common.Extensions;

/// <summary>
/// Performs various extensions against DirectoryInfo objects
/// </summary>
public static class DirectoryInfoExtensions {
    /// <summary>
    /// Returns if the item is visible
    /// </summary>
    public static bool IsVisible(this DirectoryInfo Source) {
        return !Source.IsHidden();
    }

    /// <summary>
    /// Returns if the item is hidden
    /// </summary>
    public static bool IsHidden(this DirectoryInfo Source) {
        return Source.Attributes.HasFlag(FileAttributes.Hidden);
    }

    /// <summary>
    /// Returns if the item is denoted as a directory
    /// </summary>
    public static bool IsDirectory(this DirectoryInfo Source) {
        return Source.Attributes.HasFlag(FileAttributes.Directory);
    }

    /// <summary>
    /// Returns if the item is denoted as system
    /// </summary>
    public static bool IsSystem(this DirectoryInfo Source) {
        return Source.Attributes.HasFlag(FileAttributes.System);
    }

    /// <summary>
    /// Returns if the item is denoted as read-only
    /// </summary>
    public static bool IsReadOnly(this DirectoryInfo Source) {
        return Source.Attributes.HasFlag(FileAttributes.ReadOnly);
    }

    private static bool IsExecutableMono(this DirectoryInfo Source) {
        var info = new UnixDirectoryInfo(Source.FullName);
        // Any one of user, group or other execute counts, whoever the current user is.
        return info.FileAccessPermissions.HasFlag(FileAccessPermissions.UserExecute) ||
                info.FileAccessPermissions.HasFlag(FileAccessPermissions.GroupExecute) ||
                info.FileAccessPermissions.HasFlag(FileAccessPermissions.OtherExecute);
    }

    /// <summary>
    /// Returns if the item is executable
    /// </summary>
    public static bool IsExecutable(this DirectoryInfo Source) {
        // On Unix and macOS the permission bits are checked first; the attribute test below
        // applies on every platform.
        if (AppConstants.Platform == PlatformID.Unix || AppConstants.Platform == PlatformID.MacOSX) {
            if (Source.IsExecutableMono()) return true;
        }

        return ((int)Source.Attributes & FileInfoExtensions.ExecuteAttribute) == FileInfoExtensions.ExecuteAttribute;
    }

    private static bool IsSymbolicMono(this DirectoryInfo Source) {
        // Inspects the entry itself, not what a link points to.
        var info = new UnixSymbolicLinkInfo(Source.FullName);
        return info.FileType == FileTypes.SymbolicLink;
    }

    /// <summary>
    /// Returns if the item is a link
    /// </summary>
    public static bool IsSymbolic(this DirectoryInfo Source) {
        // The attribute check runs on every platform before the Unix-only test.
        if (Source.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;

        if (AppConstants.Platform == PlatformID.Unix || AppConstants.Platform == PlatformID.MacOSX) {
            if (Source.IsSymbolicMono()) return true;
        }

        return false;
    }

    private static string LinkPathMono(this DirectoryInfo Source) {
        return new UnixSymbolicLinkInfo(Source.FullName).ContentsPath;
    }

    /// <summary>
    /// Returns the link path of the item
    /// </summary>
    public static string LinkPath(this DirectoryInfo Source) {
        // Platforms other than Unix, macOS and Win32NT throw NotSupportedException.
        if (AppConstants.Platform == PlatformID.Unix || AppConstants.Platform == PlatformID.MacOSX) {
            return LinkPathMono(Source);
        } else if (AppConstants.Platform == PlatformID.Win32NT) {
            return SymLink.GetTarget(Source.FullName);
        } else {
            throw new NotSupportedException("LinkPath not supported on current platform");
        }
    }

    /// <summary>
    /// Copies a directory
    /// </summary>
    /// <param name="Source">The source directory</param>
    /// <param name="Target">The target directory</param>
    /// <param name="CopyHidden">Whether to copy hidden items</param>
    /// <param name="Recursive">Whether to copy recursively</param>
    public static void Copy(this DirectoryInfo Source, DirectoryInfo Target, bool CopyHidden, bool Recursive) {
        // A missing target is created. Existing target files are overwritten.
        if (!Target.Exists) {
            Target.Create();
        }

        foreach (var sourceChildInfo in Source.GetFiles()) {
            if (!CopyHidden) {
                // With CopyHidden false, hidden files and directories are skipped along with
                // everything under them.
                if (!sourceChildInfo.IsVisible()) continue;
            }
            var targetChildInfo = new FileInfo(Path.Combine(Target.ToString(), sourceChildInfo.Name));
            // Links are recreated as links rather than copied as the files they point to.
            if (sourceChildInfo.IsSymbolic()) {
                sourceChildInfo.CopyLinkTo(targetChildInfo);
            } else {
                sourceChildInfo.CopyTo(targetChildInfo.FullName, true);
            }
        }

        if (Recursive) {
            foreach (var sourceChildInfo in Source.GetDirectories()) {
                if (!CopyHidden) {
                    if (!sourceChildInfo.IsVisible()) continue;
                }
                if (sourceChildInfo.IsSymbolic()) {
                    // A directory link is copied as a link and not descended into, so a link loop
                    // cannot recurse.
                    new FileInfo(sourceChildInfo.FullName).CopyLinkTo(new FileInfo(Path.Combine(Target.ToString(), sourceChildInfo.Name)));
                    continue;
                }
                // CreateSubdirectory also succeeds if the directory already exists.
                var childInfo = Target.CreateSubdirectory(sourceChildInfo.Name);
                sourceChildInfo.Copy(childInfo, CopyHidden, Recursive);
                // Times are set after the contents are copied, because adding entries changes a
                // directory's times.
                Directory.SetCreationTime(childInfo.FullName, sourceChildInfo.CreationTime);
                Directory.SetLastWriteTime(childInfo.FullName, sourceChildInfo.LastWriteTime);
                Directory.SetLastAccessTime(childInfo.FullName, sourceChildInfo.LastAccessTime);
            }
        }
    }

    /// <summary>
    /// Deletes a directory
    /// </summary>
    /// <param name="Recursive">Whether to delete recursively</param>
    public static void Delete(this DirectoryInfo Source, bool Recursive) {
        foreach (var file in Source.GetFiles()) {
            // Attributes are reset to Normal first so read-only files can be deleted.
            File.SetAttributes(file.FullName, FileAttributes.Normal);
            File.Delete(file.FullName);
        }

        if (Recursive) {
            foreach (var childSourceInfo in Source.GetDirectories()) {
                childSourceInfo.Delete(Recursive);
            }
        }

        // Non-recursive, this throws if subdirectories remain. With recursion they have already
        // been removed.
        Directory.Delete(Source.FullName, false);
    }

    /// <summary>
    /// Enumerates a directory and calls actions for each item visited
    /// </summary>
    /// <param name="Source">The source directory to enumerate</param>
    /// <param name="Recursive">Whether to enumerate recursively</param>
    /// <param name="DirectoryAction">The function to call before descending into a directory, returning true will descend</param>
    /// <param name="FileAction">The action to call after descending into directory</param>
    public static void Enumerate(this DirectoryInfo Source, bool Recursive, Func<DirectoryInfo, bool> DirectoryAction, Action<FileInfo> FileAction) {
        // A missing directory produces no callbacks and no error.
        if (Source.Exists) {
            if (DirectoryAction != null) {
                // Returning false skips this directory, its subdirectories and its files, but not
                // its siblings.
                if (!DirectoryAction(Source)) return;
            }

            if (Recursive) {
                // Subdirectories are walked before this directory's files, so files are reported
                // deepest first. FileAction must not be null.
                foreach (var childSourceInfo in Source.GetDirectories()) {
                    childSourceInfo.Enumerate(Recursive, DirectoryAction, FileAction);
                }
            }

            foreach (var f in Source.GetFiles()) {
                FileAction(f);
            }
        }
    }

    /// <summary>
    /// Enumerates a directory and calls functions for each item visited; a file function returning false stops the whole walk
    /// </summary>
    /// <returns>False if the walk was stopped</returns>
    public static bool Enumerate(this DirectoryInfo Source, bool Recursive, Func<DirectoryInfo, bool> DirectoryAction, Func<FileInfo, bool> FileAction) {
        if (Source.Exists) {
            if (DirectoryAction != null) {
                // Declining a directory still returns true, so the walk goes on elsewhere. Only
                // FileAction returning false stops it.
                if (!DirectoryAction(Source)) return true;
            }

            if (Recursive) {
                foreach (var childSourceInfo in Source.GetDirectories()) {
                    // A stop anywhere below is passed straight up, skipping the remaining siblings
                    // and files.
                    if (!childSourceInfo.Enumerate(Recursive, DirectoryAction, FileAction)) return false;
                }
            }

            foreach (var f in Source.GetFiles()) {
                if (!FileAction(f)) return false;
            }
        }
        return true;
    }
}
