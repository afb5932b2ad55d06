/*
 * Builds delta update paths between two releases from command-line options. The options fill the
 * source, target and output storage settings and several URIs, and those values decide which
 * progress steps get registered. The steps then run in a fixed order: metafile loading, creating
 * or loading the source index, masking, differencing and cataloging. Each step runs only if it was
 * registered, and later steps use what earlier ones produced: the metafiles, the index and the
 * mask. Step statistics and piece cache counters go into the stop information.
 */
using Mono.Options;
using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Json;
using Solid.Common.Logging;
using Solid.Repository;
using static Solid.Repository.Catalog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Solid.UpdatePath.ConsoleApp
{
    using Index = Solid.Repository.Index;
    using VCDiff = Solid.Repository.VCDiff;

    class Program : ConsoleProgram
    {
        static void Main(string[] args)
        {
            UnifiedProgress appProgress = new(ProgressHandler);
            Uri sourceMetaFileUri = null;
            Uri targetMetaFileUri = null;
            Uri sourceIndexUri = null;
            Uri outputCatalogUri = null;
            Uri outputPublishUri = null;
            // Every path option is resolved against this URI, so relative arguments are taken from
            // the working directory.
            Uri currentDirectory = new Uri(Directory.GetCurrentDirectory()).FixSlash();
            // Output defaults to file storage. The source enables the piece cache, whose hit and
            // miss counters are reported at the end.
            StorageSettings output = new()
            {
                Storage = StorageType.File
            };
            StorageSettings source = new()
            {
                PieceCache = true
            };
            StorageSettings target = new();
            // exitCode is never changed below, so the callback returns 0 whenever it returns
            // normally.
            bool maskEnabled = false;
            int exitCode = 0;

            Progress = appProgress;
            Run(startInfo =>
            {
                // Each handler writes into a captured local or a settings object. Options ending
                // in "=" take a value. "requests" sets the process-wide concurrency constant
                // instead of a local.
                OptionSet options = new()
                {
                    { "mask", "generate mask for update path", v => maskEnabled = (v != null) },
                    { "output=", "output path for delta files", v => output.Location = currentDirectory.Resolve(v) },
                    { "output_catalog=", "output path for catalog", v => outputCatalogUri = currentDirectory.Resolve(v) },
                    { "output_flags=", "flags used when saving pieces", v => output.Flags = Piece.FlagFromString(v) },
                    { "output_password=", "password used to encrypt pieces", v => output.Password = v },
                    { "output_publish=", "client-facing download url", v => outputPublishUri = currentDirectory.Resolve(v) },
                    { "source=", "base path for the source files", v => source.Location = currentDirectory.Resolve(v) },
                    { "source_flags=", "flags used when loading pieces", v => source.Flags = Piece.FlagFromString(v) },
                    { "source_index=", "path to source index", v => sourceIndexUri = currentDirectory.Resolve(v) },
                    { "source_metafile=", "path to source metafile", v => sourceMetaFileUri = currentDirectory.Resolve(v) },
                    { "source_password=", "password used to decrypt source pieces", v => source.Password = v },
                    { "source_type=", "release source type", v =>  source.Storage = Release.StorageFromString(v)},
                    { "target=", "base path for the target files", v => target.Location = currentDirectory.Resolve(v) },
                    { "target_flags=", "flags used for the target pieces", v => target.Flags = Piece.FlagFromString(v) },
                    { "target_metafile=", "path to target metafile", v => targetMetaFileUri = currentDirectory.Resolve(v) },
                    { "target_password=", "password used to decrypt target pieces", v => target.Password = v },
                    { "target_type=", "release target type", v => target.Storage = Release.StorageFromString(v) },
                    { "requests=", "number of concurrent requests", v => AppConstants.ConcurrentRequests = Convert.ToInt32(v)},
                };
                AddOptionSet(options, args);

                AddDefaultOptionSets();

                // The start info is built from the captured locals. Passwords are shown as "***"
                // when set and as null otherwise, so their values stay out of this dictionary.
                startInfo.Merge(new OrderedDictionary<string, object>()
                {
                    {"Mask", maskEnabled },
                    {"OutputCatalog", outputCatalogUri },
                    { "OutputFlags", Piece.StringFromFlag(output.Flags) },
                    { "OutputLocation", output.Location },
                    { "OutputPassword", output.Password is null ? null : "***" },
                    { "OutputPublish", outputPublishUri },
                    { "SourceFlags", Piece.StringFromFlag(source.Flags) },
                    { "SourceLocation", source.Location },
                    { "SourceMetaFile", sourceMetaFileUri },
                    { "SourceIndex", sourceIndexUri },
                    { "SourcePassword", source.Password is null ? null : "***" },
                    { "SourceStorage", Release.StringFromStorage(source.Storage) },
                    { "TargetFlags", Piece.StringFromFlag(target.Flags) },
                    { "TargetLocation", target.Location },
                    { "TargetMetaFile", targetMetaFileUri },
                    { "TargetPassword", target.Password is null ? null : "***" },
                    { "TargetStorage", Release.StringFromStorage(target.Storage) },
                }, true);
            },
            stopInfo =>
            {
                // build steps
                appProgress.AddStep("MetaFileLoading", 0);
                // An index URI chooses between building the index (weight 1) and loading an
                // existing file (weight 0). The existence check is retried with the shared delay.
                if (sourceIndexUri != null)
                {
                    bool indexExists = false;
                    Retry.Do(() => { indexExists = sourceIndexUri.Exists(); }, AppConstants.RetryDelay);
                    if (!indexExists)
                        appProgress.AddStep("Indexing", 1);
                    else
                        appProgress.AddStep("IndexLoading", 0);
                }
                // Masking compares the source against the target, so the mask flag has no effect
                // without a target metafile.
                if (maskEnabled && targetMetaFileUri != null)
                    appProgress.AddStep("Masking", 0.25);
                // Differencing needs the index URI, an output location and a target. A set index
                // URI always registers either Indexing or IndexLoading, so sourceIndex is non-null
                // whenever this step runs.
                if (sourceIndexUri != null && output.Location != null && targetMetaFileUri != null)
                    appProgress.AddStep("Differencing", 1);
                // Cataloging also needs a target metafile. A missing publish URI is rejected
                // before any step does work, so the error comes before the long-running stages.
                if (outputCatalogUri != null && targetMetaFileUri != null)
                {
                    if (outputPublishUri is null)
                        throw new ArgumentException("OutputPublish is required when creating a catalog");
                    appProgress.AddStep("Cataloging", 0);
                }

                // perform steps
                appProgress.SetStep("MetaFileLoading");
                // Each step gets its own stop info. The reference is fetched again after every
                // SetStep, so each statistic lands on the step that produced it.
                OrderedDictionary<string, object> stepStopInfo = appProgress.CurrentStep.StopInfo;
                // The source metafile is loaded unconditionally. Its piece count is recorded even
                // when no other step is registered.
                MetaFile sourceMetaFile = MetaFile.Load(sourceMetaFileUri, AppConstants.RetryDelay);
                stepStopInfo.Add("SourcePieces", sourceMetaFile.Pieces.Digests.Count);
                MetaFile targetMetaFile = null;
                if (targetMetaFileUri != null)
                {
                    targetMetaFile = MetaFile.Load(targetMetaFileUri, AppConstants.RetryDelay);
                    stepStopInfo.Add("TargetPieces", targetMetaFile.Pieces.Digests.Count);
                }

                // Stays null when no index URI was given. In that case Differencing is not
                // registered either.
                BitField[] sourceIndex = null;
                if (appProgress.HasStep("Indexing"))
                {
                    appProgress.SetStep("Indexing");
                    sourceIndex = Index.Create(sourceMetaFile, source);
                    // The freshly built index is saved to the same URI that later runs find and
                    // load. The returned size is recorded.
                    long indexSize = Index.Save(sourceIndex, sourceIndexUri);
                    stepStopInfo = appProgress.CurrentStep.StopInfo;
                    stepStopInfo.Add("IndexSize", indexSize);
                }
                else if (appProgress.HasStep("IndexLoading"))
                {
                    appProgress.SetStep("IndexLoading");
                    sourceIndex = Index.Load(sourceIndexUri);
                }

                // Both stay null unless masking runs. The string form is reused later for the
                // catalog config.
                BitField mask = null;
                string maskString = null;
                if (appProgress.HasStep("Masking"))
                {
                    appProgress.SetStep("Masking");
                    mask = Mask.Create(sourceMetaFile, source, targetMetaFile);
                    maskString = Convert.ToBase64String(mask.ToBytes());
                    stepStopInfo = appProgress.CurrentStep.StopInfo;
                    stepStopInfo.Add("Mask", maskString);
                    // Counts unset bits. For example, a 10-bit mask with 7 bits set reports 3
                    // MaskPieces.
                    stepStopInfo.Add("MaskPieces", mask.Length - mask.GetCardinality());
                    stepStopInfo.Add("MaskSize", mask.Length);
                }

                if (appProgress.HasStep("Differencing"))
                {
                    appProgress.SetStep("Differencing");
                    // The mask is null here when masking was not requested. The response's piece
                    // count and total size become the step's statistics.
                    VCDiff.CreateResponse response = VCDiff.Create(sourceMetaFile, sourceIndex, source, targetMetaFile, target, mask, output);
                    stepStopInfo = appProgress.CurrentStep.StopInfo;
                    stepStopInfo.Add("DeltaPieces", response.Pieces);
                    stepStopInfo.Add("DeltaSize", response.Size);
                }

                if (appProgress.HasStep("Cataloging"))
                {
                    appProgress.SetStep("Cataloging");
                    // The single remote entry uses the output storage type and the publish URI,
                    // but carries the target's piece flags rather than the output flags.
                    ConfigContainer config = new()
                    {
                        Remote = [
                            new StorageContainer(output.Storage, outputPublishUri)
                            {
                                Flags = target.Flags
                            }
                        ]
                    };

                    // The mask is copied into the config only when the Masking step produced one.
                    if (maskString is not null)
                        config.Mask = maskString;

                    // targetMetaFile is non-null here, because Cataloging is registered only when
                    // a target metafile URI was given.
                    Catalog catalog = new()
                    {
                        Id = targetMetaFile.Id,
                        MetaFile = targetMetaFileUri.ToString(),
                        Config = config
                    };

                    // Saving is retried with the shared delay.
                    Retry.Do(() => { catalog.Save(outputCatalogUri); }, AppConstants.RetryDelay);
                }

                // stop progress logging
                appProgress.StepsComplete(stopInfo);
                // Cache statistics are added only when at least one lookup hit or missed, so runs
                // that never touched the cache leave them out.
                if (Piece.Cache.Hit + Piece.Cache.Miss > 0)
                {
                    stopInfo.Add("PieceCache", new OrderedDictionary<string, object>()
                    {
                        { "Capacity", Piece.Cache.Capacity },
                        { "Collects", Piece.Cache.Collect },
                        { "Hits", Piece.Cache.Hit },
                        { "Misses", Piece.Cache.Miss }
                    });
                }
                // all done!
                return exitCode;
            });
        }
    }
}
