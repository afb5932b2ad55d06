/*
 * Keeps the file list of a MetaFile record in step with the file system. The public Add builds a
 * name index from the existing entries, then lists and sorts the URIs under a path. It derives a
 * relative name for each one and passes it to the per-entry Add, which filters by the wildcard
 * masks and skips names already indexed. Remove and Update select entries with FilesFind. Update
 * also parses a compact attribute string of signs and letters, or falls back to a raw integer.
 */
using System;
using System.Collections.Generic;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Uris;
using Solid.Repository;

namespace Solid.MetaFile.ConsoleApp
{
    internal class FileCRUD
    {
        /// <summary>
        /// Collects the names already in meta.Files so Add can skip them without a linear search;
        /// repeated names collapse into one key.
        /// </summary>
        private static HashSet<string> Index(Repository.MetaFile meta)
        {
            HashSet<string> index = new HashSet<string>();

            foreach (var file in meta.Files)
            {
                index.Add(file.Name);
            }

            return index;
        }

        /// <summary>
        /// Adds one entry unless its name fails the include masks, matches an exclude mask or is
        /// already in the shared index. Only new names are added; an existing entry with the same
        /// name is left untouched.
        /// </summary>
        public static void Add(Repository.MetaFile meta, UriInfo locationInfo, string[] includeMask, string[] excludeMask, string name, string syncAttributes, string syncModifiedTime, HashSet<string> index)
        {
            long? modifiedTime = null;
            AttributeFlag? attributes = null;

            if (!name.CompareWildcards(includeMask))
                return;

            if (name.CompareWildcards(excludeMask))
                return;

            // An empty string leaves attributes null. "sync" copies them from the listed item when
            // it has any. Any other value must parse as an integer, otherwise Convert.ToInt32
            // throws.
            if (syncAttributes != string.Empty)
            {
                if (syncAttributes.Equals("sync", StringComparison.OrdinalIgnoreCase))
                {
                    if (locationInfo.Attributes != null)
                    {
                        attributes = locationInfo.Attributes.Value;
                    }
                }
                else
                {
                    attributes = (AttributeFlag) Convert.ToInt32(syncAttributes);
                }
            }

            // Same scheme as attributes, with one extra keyword: "now" stores the current UTC
            // time, converted by ToUnixTime.
            if (syncModifiedTime != string.Empty)
            {
                if (syncModifiedTime.Equals("sync", StringComparison.OrdinalIgnoreCase))
                {
                    if (locationInfo.ModifiedTime != null)
                    {
                        modifiedTime = locationInfo.ModifiedTime.Value;
                    }
                }
                else if (syncModifiedTime.Equals("now", StringComparison.OrdinalIgnoreCase))
                {
                    modifiedTime = Convert.ToInt64(DateTime.UtcNow.ToUnixTime());
                }
                else
                {
                    modifiedTime = Convert.ToInt64(syncModifiedTime);
                }
            }

            if (!index.Contains(name))
            {
                var file = new Repository.MetaFile.FileContainer { Name = name, Length = locationInfo.Length, ModifiedTime = modifiedTime };

                // Links and reparse points are always flagged Reparse, even when attribute syncing
                // is off. The ??= 0 is needed because OR-ing a null nullable enum stays null.
                if (!string.IsNullOrEmpty(locationInfo.Link) || (locationInfo.Attributes & AttributeFlag.Reparse) == AttributeFlag.Reparse)
                {
                    attributes ??= 0;
                    attributes |= AttributeFlag.Reparse;

                    // The Directory bit is copied here only for links, so a linked folder keeps
                    // that bit when attribute syncing is off.
                    if ((locationInfo.Attributes & AttributeFlag.Directory) == AttributeFlag.Directory)
                    {
                        attributes |= AttributeFlag.Directory;
                    }
                }

                file.Attributes = attributes;

                // Only reparse entries keep a link target, with backslashes turned into forward
                // slashes, so "a\\b" becomes "a/b".
                if ((attributes & AttributeFlag.Reparse) == AttributeFlag.Reparse)
                {
                    file.Link = locationInfo.Link?.Replace('\\', '/');
                }

                meta.Files.Add(file);
                // Recording the name here also stops a later item in the same call from adding a
                // second entry with that name.
                index.Add(name);
            }
        }

        /// <summary>
        /// Uses string.Compare, which is culture-sensitive and case-sensitive, so entries are
        /// appended in that order of local path.
        /// </summary>
        private static int CompareUriInfos(UriInfo left, UriInfo right)
        {
            return string.Compare(left.Location.LocalPath, right.Location.LocalPath);
        }


        /// <summary>
        /// Lists currentPath with listFlags, then turns each listed URI into a name relative to
        /// basePath, or to currentPath when basePath is null.
        /// </summary>
        public static void Add(Repository.MetaFile meta, Uri currentPath, Uri basePath, UriListFlag listFlags, string[] includeMask, string[] excludeMask, string syncAttributes, string syncModifiedTime)
        {
            List<UriInfo> list = new List<UriInfo>();
            HashSet<string> index = Index(meta);

            currentPath.List(list, listFlags);

            // Sorting before adding makes the order of new entries in meta.Files depend only on
            // the paths, not on the listing order.
            list.Sort(CompareUriInfos);

            // With several results, each one is named by stripping the unescaped prefix. For
            // example, with prefix "/data/" the item "/data/sub/a.txt" becomes "sub/a.txt". Items
            // whose path does not start with the prefix, compared case-insensitively, are skipped.
            if (list.Count > 1)
            {
                string pathStr = Uri.UnescapeDataString(currentPath.AbsolutePath).FixUrlSlash();

                if (basePath != null)
                {
                    pathStr = Uri.UnescapeDataString(basePath.AbsolutePath).FixUrlSlash();
                }

                foreach (var info in list)
                {
                    var locationPath = Uri.UnescapeDataString(info.Location.AbsolutePath);
                    if (locationPath.StartsWith(pathStr, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        Add(meta, info, includeMask, excludeMask, locationPath.Substring(pathStr.Length), syncAttributes, syncModifiedTime, index);
                    }
                }
            }
            else
            {
                // With a single result and a basePath, the prefix length is cut off without the
                // StartsWith check that the loop above uses.
                if (basePath != null)
                {
                    string pathStr = Uri.UnescapeDataString(basePath.AbsolutePath).FixUrlSlash();
                    var locationPath = Uri.UnescapeDataString(list[0].Location.AbsolutePath);
                    
                    Add(meta, list[0], includeMask, excludeMask, locationPath.Substring(pathStr.Length), syncAttributes, syncModifiedTime, index);
                }
                else
                {
                    // Without a basePath, a single result is named by its bare file name only.
                    Add(meta, list[0], includeMask, excludeMask, System.IO.Path.GetFileName(Uri.UnescapeDataString(list[0].Location.AbsolutePath)), syncAttributes, syncModifiedTime, index);
                }
            }
        }

        /// <summary>
        /// Finds entries whose property named by searchBy (Name by default) matches currentPath and
        /// removes each one. An info message is logged when nothing matches.
        /// </summary>
        public static void Remove(Repository.MetaFile meta, string currentPath, string searchBy = nameof(Repository.MetaFile.FileContainer.Name))
        {
            var list = meta.FilesFind(searchBy, currentPath);

            if (list.Count == 0)
            {
                Common.Logging.Log.Report(Common.Logging.LogMessageType.Info, "No files removed");
            }
            foreach (var file in list)
            {
                meta.Files.Remove(file);
            }
        }


        /// <summary>
        /// None means the next letter replaces the whole attribute set, while Add and Remove set or
        /// clear single bits.
        /// </summary>
        private enum UpdateFlags
        {
            None,
            Add,
            Remove
        }

        private static void UpdateFileAttribute(Repository.MetaFile.FileContainer sourceFile, UpdateFlags flag, AttributeFlag attribute)
        {
            // Null attributes start from 0 so the bitwise updates give a value instead of null.
            // For example, removing Hidden from Hidden leaves 0, not null.
            sourceFile.Attributes ??= 0;

            if (flag == UpdateFlags.Add)
            {
                sourceFile.Attributes |= attribute;
            }
            else if (flag == UpdateFlags.Remove)
            {
                sourceFile.Attributes &= ~attribute;
            }
            else
            {
                sourceFile.Attributes = attribute;
            }
        }

        /// <summary>
        /// Changes attributes and modified time on every entry that FilesFind matches. The time is
        /// read once, so "now" gives all of them the same value.
        /// </summary>
        public static void Update(Repository.MetaFile meta, string currentPath, string syncAttributes, string syncModifiedTime, string searchBy = nameof(Repository.MetaFile.FileContainer.Name))
        {
            var date = DateTime.UtcNow;

            var list = meta.FilesFind(searchBy, currentPath);


            if (list.Count == 0)
            {
                Common.Logging.Log.Report(Common.Logging.LogMessageType.Info, "No files modified");
            }
            foreach (var file in list)
            {
                if (syncAttributes != string.Empty)
                {
                    // "remove" clears the attributes to null rather than to 0.
                    if (syncAttributes.Equals("remove", StringComparison.OrdinalIgnoreCase))
                    {
                        file.Attributes = null;
                    }
                    else
                    {
                        UpdateFlags flag = UpdateFlags.None;
                        bool found = false;

                        // Each sign sets the mode for the letters after it, and unknown characters
                        // are ignored. For example, "+h-r" adds Hidden and clears ReadOnly. "hr"
                        // first replaces the set with Hidden, then adds ReadOnly, which leaves
                        // exactly Hidden and ReadOnly.
                        foreach (char letter in syncAttributes)
                        {
                            switch (letter)
                            {
                                case '+':
                                    flag = UpdateFlags.Add;
                                    found = true;
                                    break;
                                case '-':
                                    flag = UpdateFlags.Remove;
                                    found = true;
                                    break;
                                case 'd':
                                    UpdateFileAttribute(file, flag, AttributeFlag.Directory);
                                    found = true;
                                    break;
                                case 'h':
                                    UpdateFileAttribute(file, flag, AttributeFlag.Hidden);
                                    found = true;
                                    break;
                                case 'l':
                                    UpdateFileAttribute(file, flag, AttributeFlag.Reparse);
                                    found = true;
                                    break;
                                case 'r':
                                    UpdateFileAttribute(file, flag, AttributeFlag.ReadOnly);
                                    found = true;
                                    break;
                                case 'x':
                                    UpdateFileAttribute(file, flag, AttributeFlag.Executable);
                                    found = true;
                                    break;
                                default:
                                    break;
                            }

                            // Letters after the first one without a sign add to it.
                            if (found && flag == UpdateFlags.None)
                            {
                                flag = UpdateFlags.Add;
                            }
                        }

                        // When the string holds no sign and no known letter, it is stored as a raw
                        // integer flag value. A non-numeric string makes Convert.ToInt32 throw.
                        if (found == false)
                        {
                            file.Attributes = (AttributeFlag)Convert.ToInt32(syncAttributes);
                        }
                    }
                }

                // Accepts "now", "remove" (set to null) or an integer time. Any other word reaches
                // Convert.ToInt64 and throws.
                if (syncModifiedTime != string.Empty)
                {
                    if (syncModifiedTime.Equals("now", StringComparison.OrdinalIgnoreCase))
                    {
                        file.ModifiedTime = Convert.ToInt64(date.ToUnixTime());
                    }
                    else if (syncModifiedTime.Equals("remove", StringComparison.OrdinalIgnoreCase))
                    {
                        file.ModifiedTime = null;
                    }
                    else
                    {
                        file.ModifiedTime = Convert.ToInt64(syncModifiedTime);
                    }
                }
            }
        }
    }
}
