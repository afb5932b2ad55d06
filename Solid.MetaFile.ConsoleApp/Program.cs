/*
 * Command-line tool that loads a JSON metafile, applies one operation chosen from the command-line
 * options, and then saves it, reports statistics on it, or compares it with a second metafile.
 * Main passes two callbacks to the inherited Run. The first declares the option sets and records
 * the chosen operation and its arguments in startInfo. The second loads the metafile, performs
 * that operation and writes results into stopInfo. Both callbacks share the local variables
 * declared in Main, so the flags and paths set by the option handlers decide what the second
 * callback does.
 */
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Json;
using Solid.Common.Uris;
using Solid.Repository;

using Mono.Options;

namespace Solid.MetaFile.ConsoleApp
{
    using Dictionary = System.Collections.Generic.IDictionary<string, object>;

    class Program : ConsoleProgram
    {
        /// <summary>
        /// Fills stopInfo with counts of files added, files removed, pieces changed and bytes
        /// changed in targetMeta compared with sourceMeta. Files are matched by name and pieces by
        /// digest. Except yields distinct elements, so a name or digest that repeats in the target
        /// is counted once.
        /// </summary>
        private static void Diff(Repository.MetaFile targetMeta, Repository.MetaFile sourceMeta, Dictionary stopInfo)
        {
            // These queries are lazy; each Except and Count below enumerates the file lists again.
            var targetFiles = targetMeta.Files.Select(x => x.Name);
            var sourceFiles = sourceMeta.Files.Select(x => x.Name);
            var deltaAdded = targetFiles.Except(sourceFiles);

            stopInfo.Add("FilesAdded", deltaAdded.Count());

            var deltaRemoved = sourceFiles.Except(targetFiles);

            stopInfo.Add("FilesRemoved", deltaRemoved.Count());

            // Arrays use reference equality by default, so without this comparer every digest
            // array would count as different and every piece would look changed.
            var deltaChanged = targetMeta.Pieces.Digests.Except(sourceMeta.Pieces.Digests, new ArrayEqualityComparer<byte>());

            stopInfo.Add("PiecesChanged", deltaChanged.Count());

            long bytesChanged = 0;

            foreach (var digest in deltaChanged)
            {
                // A changed digest may occur at several indexes, but only the first index is used,
                // so repeated pieces add their bytes just once.
                var block = targetMeta.FirstIndexByDigest(digest);
                var padLength = targetMeta.IndexPadLength(block);

                // Padding is subtracted so only real data bytes count. For example, a PieceLength
                // of 1,048,576 with a pad length of 1,000 adds 1,047,576.
                bytesChanged += targetMeta.PieceLength - padLength;
            }

            stopInfo.Add("BytesChanged", bytesChanged);
        }

        /// <summary>
        /// Writes total size, file count, total piece count and the number of distinct digests that
        /// occur more than once into stopInfo.
        /// </summary>
        private static void Stat(Repository.MetaFile meta, Dictionary stopInfo)
        {
            stopInfo.Add("BytesTotal", meta.ReleaseSize);
            stopInfo.Add("FilesTotal", meta.Files.Count);

            // This counts distinct repeated digests, not the extra copies. For example, digests A,
            // A, A, B, B, C give a count of 2.
            var duplicates = meta.Pieces.Digests.GroupBy(x => x, new ArrayEqualityComparer<byte>()).Where(g => g.Count() > 1).Select(y => y.Key).ToList();

            stopInfo.Add("PiecesDuplicated", duplicates.Count);
            stopInfo.Add("PiecesTotal", meta.Pieces.Digests.Count);
        }

        /// <summary>
        /// All of these locals are captured by both callbacks below. The option handlers write
        /// them, and the second callback reads them.
        /// </summary>
        static void Main(string[] args)
        {
            var source = new StorageSettings();

            // Every relative path given on the command line is resolved against this directory.
            Uri currentDirectory = new Uri(Directory.GetCurrentDirectory()).FixSlash();

            Uri metaFileUri = null;
            Uri addPathUri = null;

            Uri diffMetaFileUri = null;

            bool minify = false;

            bool scan = false;
            bool add = false;
            bool stat = false;
            bool diff = false;
            bool modify = false;

            bool hidden = false;
            bool system = false;

            var syncModifiedTime = string.Empty;
            var syncAttributes = string.Empty;

            var modifyPath = string.Empty;
            var removePath = string.Empty;

            var description = string.Empty;
            
            var version = string.Empty;

            var includeMask = new List<string>();
            var excludeMask = new List<string>();

            string metaFileId = null;

            // Stays null unless the scan option is given; the scan step later falls back to the
            // enum default through GetValueOrDefault.
            ReleaseScanType? scanType = null;

            Run((startInfo) =>
            {
                // The top-level set only knows the metafile path; every other option belongs to a
                // sub-set registered below.
                OptionSet options = new()
                {
                    { "metafile=", "path to metafile", (v) => metaFileUri = currentDirectory.Resolve(v) },
                };

                var optionsMetaFileAdd = new OptionSet
                {
                    { "add=", "input path for added file", (v) =>
                        {
                            addPathUri = currentDirectory.Resolve(v);
                            // Add is only switched on when the path resolves to a non-null Uri.
                            add = addPathUri != null;
                        }
                    },

                    { "description=", "add description to metafile", (v) => description = v },
                    { "diff=", "path to source metafile for differencing", (v) =>
                        {
                            diffMetaFileUri = currentDirectory.Resolve(v);
                            diff = diffMetaFileUri != null;
                        }
                    },

                    { "id=", "Manually set metafile id", (v) => metaFileId = v },
                    { "minify", "strip whitespace when saving metafile", (v) => minify = v != null },
                    { "modify=", "name of the item(s) to be modified", (v) => { modifyPath = v; modify = modifyPath != string.Empty; } },
                    { "remove=", "name of the item(s) to be removed", (v) => { removePath = v; } },
                    { "scan=", "scan source to generate pieces", (v) =>
                        {
                            scanType = ReleaseScan.TypeFromString(v);
                            scan = true;
                        }
                    },

                    { "stat", "path to source metafile for statistics", (v) => stat = v != null },
                    { "version=", "add version to metafile", (v) => version = v },

                };

                var optionsAdd = new OptionSet
                {
                    { "attr=", "set attributes for file (sync, #)", (v) => syncAttributes = v },
                    { "exclude=", "wildcard pattern to be excluded", (v) => excludeMask.AddRange(v.Split(";")) },
                    { "hidden", "include hidden files", (v) => hidden = v != null },
                    { "include=", "wildcard pattern to be included (default: *)", (v) => includeMask.AddRange(v.Split(";")) },
                    { "mtime=", "set modified time for file (sync, now, #)", (v) => syncModifiedTime = v },
                    { "source=", "base path for the source files", v => source.Location = currentDirectory.Resolve(v) },
                    { "system", "include system files", (v) => system = v != null },
                };

                var optionsModify = new OptionSet
                {
                    { "attr=", "set attributes for file (#, remove, +/-brx)", (v) => syncAttributes = v },
                    { "mtime=", "set modified time for file (now, remove, #)", (v) => syncModifiedTime = v },
                };

                var optionsScan = new OptionSet
                {
                    { "source=", "base path for the source files", v => source.Location = currentDirectory.Resolve(v) },
                };

                // The boolean arguments gate the sub-sets. They follow the same priority as the
                // operation chain below: modify options only when not adding, and scan options
                // only when neither adding nor modifying.
                AddOptionSet(options);
                AddOptionSet("metafile", metaFileUri != null, optionsMetaFileAdd);
                AddOptionSet("metafile/add", add, optionsAdd);
                AddOptionSet("metafile/modify", !add && modify, optionsModify);
                AddOptionSet("metafile/scan", !add && !modify && scan, optionsScan);

                AddDefaultOptionSets();

                // Without a metafile path no operation can run, so help is shown instead.
                if (metaFileUri == null)
                {
                    Help = true;
                }

                // With no include pattern given, every file name matches.
                if (includeMask.Count == 0)
                {
                    includeMask.Add("*");
                }

                // Only the first matching operation in this chain is recorded: add, remove,
                // modify, scan, id, description, version, minify, statistics, difference.
                // "<content hash>" is shown when no id was given, because the id is generated
                // later.
                if (add)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Add" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                        { "Include", includeMask },
                        { "Exclude", excludeMask },
                        { "Path", addPathUri },
                        { "SourceLocation", source.Location },
                        { "SyncAttributes", syncAttributes },
                        { "SyncModifiedTime", syncModifiedTime },
                        { "Hidden", hidden },
                        { "System", system },
                    };

                    startInfo.Merge(dict);
                } 
                else if (removePath != string.Empty)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Remove" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                        { "Path", removePath },
                    };

                    startInfo.Merge(dict);
                } 
                else if (modify)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Modify" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                        { "Path", modifyPath },
                        { "SyncAttributes", syncAttributes },
                        { "SyncModifiedTime", syncModifiedTime },
                    };

                    startInfo.Merge(dict);
                }
                else if (scan)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Scan" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                        { "Scan", scanType },
                        { "Source", source.Location },
                    };

                    startInfo.Merge(dict);
                }
                else if (metaFileId != null)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Id" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                    };

                    startInfo.Merge(dict);
                }
                else if (description != string.Empty)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Description" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                        { "Description", description },
                    };

                    startInfo.Merge(dict);
                }
                else if (version != string.Empty)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Version" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                        { "Version", version },
                    };

                    startInfo.Merge(dict);
                }
                else if (minify)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Minify" },
                        { "MetaFile", metaFileUri },
                        { "MetaFileId", string.IsNullOrEmpty(metaFileId) ? "<content hash>" : metaFileId },
                    };

                    startInfo.Merge(dict);
                }
                else if (stat)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Statistics" },
                        { "MetaFile", metaFileUri },
                    };

                    startInfo.Merge(dict);
                }
                else if (diff)
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "Difference" },
                        { "MetaFile", metaFileUri },
                        { "Diff", diffMetaFileUri },
                    };

                    startInfo.Merge(dict);
                }
                else
                {
                    var dict = new OrderedDictionary<string, object>
                    {
                        { "Operation", "None" }
                    };

                    startInfo.Merge(dict);

                    Help = true;
                }
            },
            (stopInfo) =>
            {
                // Loading and building happen before any operation, so every branch below works on
                // a built metafile.
                Repository.MetaFile meta = null;

                try
                {
                    meta = JsonSerializerEx.Load<Repository.MetaFile>(metaFileUri);
                    meta.Build();
                }
                catch (FileNotFoundException)
                {
                    if (addPathUri == null) // We're not adding a new file
                    {
                        throw;
                    }

                    // Adding to a metafile that does not exist yet starts from an empty one, which
                    // is saved to metaFileUri at the end.
                    meta = new Repository.MetaFile();
                }

                if (add)
                {
                    // When no source base is given and the add path names a directory (trailing
                    // '/'), that directory becomes the base for the added files, for example
                    // adding "/data/release/" with no source option.
                    if (source.Location == null && addPathUri.AbsolutePath.EndsWith('/'))
                    {
                        source.Location = addPathUri;
                    }

                    // The hidden and system switches are turned into list flags here, so those
                    // files are listed only when asked for.
                    UriListFlag flags = UriListFlag.None;

                    if (hidden)
                    {
                        flags |= UriListFlag.Hidden;
                    }

                    if (system)
                    {
                        flags |= UriListFlag.System;
                    }

                    FileCRUD.Add(meta, addPathUri, source.Location, flags, includeMask.ToArray(), excludeMask.ToArray(), syncAttributes, syncModifiedTime);
                }
                else if (removePath != string.Empty)
                {
                    FileCRUD.Remove(meta, removePath);
                }
                else if (modify)
                {
                    FileCRUD.Update(meta, modifyPath, syncAttributes, syncModifiedTime);
                }
                else if (scan)
                {
                    // If scan was given with a type that TypeFromString returned as null, the
                    // default enum value is used.
                    Release.Scan(meta, source, scanType.GetValueOrDefault());
                }
                else if (description != string.Empty)
                {
                    // A description given as an absolute URI is replaced by the text read from
                    // that location; any other string is stored as given.
                    if (Uri.IsWellFormedUriString(description, UriKind.Absolute))
                    {
                        using (var sr = new StreamReader(new Uri(description).ToReadableStream()))
                        {
                            description = sr.ReadToEnd();
                        }
                    }

                    meta.Description = description;
                }
                else if (version != string.Empty)
                {
                    // Same rule as for the description: an absolute URI is read and its content
                    // becomes the version.
                    if (Uri.IsWellFormedUriString(version, UriKind.Absolute))
                    {
                        using (var sr = new StreamReader(new Uri(version).ToReadableStream()))
                        {
                            version = sr.ReadToEnd();
                        }
                    }

                    meta.Version = version;
                }

                // The id is generated after the operation has changed the metafile, so it is taken
                // from the updated content.
                if (string.IsNullOrEmpty(metaFileId))
                {
                    metaFileId = meta.GenerateId();
                }

                meta.Id = metaFileId;

                // Statistics and difference only report; they never save, so the assigned id is
                // not written back.
                if (stat)
                {
                    Stat(meta, stopInfo);
                } 
                else if (diff)
                {
                    // The comparison metafile is built like the main one. It gets no
                    // FileNotFoundException fallback, so a missing file propagates.
                    var sourceMeta = JsonSerializerEx.Load<Repository.MetaFile>(diffMetaFileUri);
                    sourceMeta.Build();

                    Diff(meta, sourceMeta, stopInfo);
                }
                else
                {
                    // Minify only affects how the JSON is written; it is applied on every save,
                    // not just for the Minify operation.
                    JsonSerializerEx.Save(meta, metaFileUri, minify);
                }

                // The final id is reported for every operation, including statistics and
                // difference.
                stopInfo.Add("MetaFileId", metaFileId);

                return 0; // OK
            });
        }
    }
}
