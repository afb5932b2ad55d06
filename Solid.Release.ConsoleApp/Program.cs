/*
 * Parses command-line options for a release tool and then either checks a release or creates
 * (copies) one, based on a source metafile. The option actions write into local variables that
 * both delegates passed to Run capture. The first delegate registers the option sets, picks the
 * operation name and merges every setting into startInfo. The second delegate loads the metafile,
 * runs the check or the create, records results in stopInfo and returns the exit code. When both a
 * check value and the create switch are given, the check branch is the one that runs.
 */
using Mono.Options;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Json;
using Solid.Common.Logging;
using Solid.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Solid.Release.ConsoleApp
{
    using Release = Solid.Repository.Release;

    internal class Program : ConsoleProgram
    {
        static void Main(string[] args)
        {
            Uri sourceMetaFileUri = null;
            Uri targetCatalogUri = null;
            Uri targetMetaFileUri = null;
            Uri targetPublishUri = null;

            // Every path-like option value is resolved against this base, so relative arguments
            // are taken from the current working directory.
            var currentDirectory = new Uri(Directory.GetCurrentDirectory()).FixSlash(true);

            StorageSettings source = new();
            StorageSettings target = new();

            String check = String.Empty;

            var overwrite = false;
            var create = false;

            // Starts at 0 and is changed only by the check branch, which sets 3 when any failure
            // is reported.
            var exitCode = 0;

            Run(
                (IDictionary<String, Object> startInfo) =>
                {
                    // The requests option writes straight into a shared constant, so it affects
                    // concurrency everywhere AppConstants.ConcurrentRequests is read, not only
                    // here.
                    OptionSet mainOptions = new()
                    {
                        { "check=", "check release integrity", v => check = v },
                        { "create", "create/copy release", v => create = (v != null) },
                        { "requests=", "number of concurrent requests", v => AppConstants.ConcurrentRequests = Convert.ToInt32(v) }
                    };

                    OptionSet checkOptions = new()
                    {
                        { "metafile=", "replaced with sourceMetafile (deprecated)", v => { sourceMetaFileUri = currentDirectory.Resolve(v); }, true },
                        { "source=", "base path for the source files", v => source.Location = currentDirectory.Resolve(v) },
                        { "source_flags=", "flags used when loading pieces", v => source.Flags = Piece.FlagFromString(v) },
                        { "source_metafile=", "path to source metafile", v => sourceMetaFileUri = currentDirectory.Resolve(v) },
                        { "source_password=", "password used to decrypt piece", v => source.Password = v },
                        { "source_type=", "release source type", v => source.Storage = Release.StorageFromString(v) }
                    };

                    OptionSet createOptions = new()
                    {
                        { "metafile=", "replaced with sourceMetafile (deprecated)", v => { sourceMetaFileUri = currentDirectory.Resolve(v); }, true },
                        { "overwrite", "overwrite pre-existing files", v => overwrite = (v != null) },

                        { "source=", "base path for the source files", v => source.Location = currentDirectory.Resolve(v) },
                        { "source_flags=", "flags used when loading pieces", v => source.Flags = Piece.FlagFromString(v) },
                        { "source_metafile=", "path to source metafile", v => sourceMetaFileUri = currentDirectory.Resolve(v) },
                        { "source_password=", "password used to decrypt pieces", v => source.Password = v },
                        { "source_type=", "release source type", v => source.Storage = Release.StorageFromString(v) },

                        { "target=", "base path for the target files", v => target.Location = currentDirectory.Resolve(v) },
                        { "target_catalog=", "target path for catalog", v => targetCatalogUri = currentDirectory.Resolve(v) },
                        { "target_flags=", "flags used when saving pieces", v => target.Flags = Piece.FlagFromString(v) },
                        { "target_metafile=", "target path for metafile", v => targetMetaFileUri = currentDirectory.Resolve(v) },
                        { "target_password=", "password used to encrypt pieces", v => target.Password = v },
                        { "target_type=", "release destination type", v => target.Storage = Release.StorageFromString(v) },
                        { "target_publish=", "client-facing download url", v => targetPublishUri = currentDirectory.Resolve(v) }
                    };

                    AddOptionSet(mainOptions);
                    AddOptionSet("create", create, createOptions);
                    // The check options are only active when create is not requested and a check
                    // value was supplied, matching the precedence used when the work runs.
                    AddOptionSet("check", !create && !String.IsNullOrEmpty(check), checkOptions);
                    AddDefaultOptionSets();

                    // Both operations load the source metafile, so without it the help flag is
                    // raised.
                    if (sourceMetaFileUri == null) { Help = true; }

                    var operation = "None";
                    if (!String.IsNullOrEmpty(check))
                    {
                        // The comparison is case-sensitive: "exists" gives CheckExists, while any
                        // other non-empty value, for example "full" or "Exists", gives the full
                        // Check.
                        if (String.Compare(check, "exists", false) == 0) { operation = "CheckExists"; }
                        else { operation = "Check"; }
                    }
                    else if (create) { operation = "Create"; }

                    // Passwords are included here unchanged, together with the flags and storage
                    // converted back to their string forms.
                    startInfo.Merge(new OrderedDictionary<String, Object>()
                    {
                        { "Operation", operation},
                        { "Overwrite", overwrite},
                        { "SourceFlags", Piece.StringFromFlag(source.Flags) },
                        { "SourceLocation", source.Location },
                        { "SourceMetaFile", sourceMetaFileUri },
                        { "SourcePassword", source.Password },
                        { "SourceStorage", Release.StringFromStorage(source.Storage) },
                        { "TargetCatalog", targetCatalogUri },
                        { "TargetFlags", Piece.StringFromFlag(target.Flags) },
                        { "TargetLocation", target.Location },
                        { "TargetMetaFile", targetMetaFileUri },
                        { "TargetPassword", target.Password },
                        { "TargetPublish", targetPublishUri },
                        { "TargetStorage", Release.StringFromStorage(target.Storage) }
                    }, true);
                },
                (IDictionary<String, Object> stopInfo) =>
                {
                    // The check is tested before create, so a run that sets both only checks.
                    if (!String.IsNullOrEmpty(check))
                    {
                        var metaFile = MetaFile.Load(sourceMetaFileUri.ToReadableStream(), AppConstants.RetryDelay);

                        List<Exception> failures;
                        // Exists and Check share the same inputs and both return a list of
                        // exceptions, which is empty when nothing failed.
                        if (String.Compare(check, "exists", false) == 0) { failures = Release.Exists(metaFile, source); }
                        else { failures = Release.Check(metaFile, source); }

                        if (failures.Count > 0)
                        {
                            // Each exception is turned into a dictionary and filtered by
                            // ProgressOutputFlags before it is reported.
                            var failureInfo = failures.Select(item => item.ToDictionary().FilterDictionary(ProgressOutputFlags, compress: true)).ToList();

                            stopInfo.Add("Failures", failureInfo);
                            stopInfo.Add("FailuresCount", failureInfo.Count);

                            exitCode = 3;
                        }
                    }
                    else if (create)
                    {
                        // The catalog's remote entry is built from targetPublishUri, so asking for
                        // a catalog without a publish URL is rejected before any copying starts.
                        if (targetCatalogUri != null && targetPublishUri == null)
                        {
                            throw new ArgumentException("TargetPublish is required when creating a catalog");
                        }

                        var metaFile = MetaFile.Load(sourceMetaFileUri.ToReadableStream(), AppConstants.RetryDelay);

                        var response = Release.Create(metaFile, source, target, overwrite);

                        if (targetMetaFileUri != null)
                        {
                            // The source stream is opened inside the lambda, so each retry reads
                            // the metafile again from its start instead of reusing a stream that a
                            // failed attempt has already read.
                            Retry.Do(() => { targetMetaFileUri.Save(sourceMetaFileUri.ToReadableStream()); }, AppConstants.RetryDelay);
                        }

                        if (targetCatalogUri != null)
                        {
                            // The catalog points to the source metafile URI, not to
                            // targetMetaFileUri, and holds a single remote built from the target
                            // storage type, the publish URL and the target flags.
                            var catalog = new Catalog()
                            {
                                Id = metaFile.Id,
                                MetaFile = sourceMetaFileUri.ToString(),
                                Config = new()
                                {
                                    Remote = 
                                    [
                                        new(target.Storage, targetPublishUri!)
                                        {
                                            Flags = target.Flags
                                        }
                                    ]
                                }
                            };

                            // The catalog is written only after Release.Create returns, so an
                            // exception from the copy means no catalog is saved.
                            Retry.Do(() => { catalog.Save(targetCatalogUri); }, AppConstants.RetryDelay);
                        }

                        stopInfo.Add("ReleaseCopied", response.Copied);
                        stopInfo.Add("ReleaseSize", response.Size);
                    }

                    // Check failures give 3 and every other path through this delegate gives 0;
                    // exceptions thrown above leave this method without returning a code.
                    return exitCode;
                }
            );
        }
    }

}
