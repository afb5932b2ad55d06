/*
 * Describes a repository catalog as a JSON document read and written with Newtonsoft.Json: an id,
 * a metafile name, and a config holding remote storage locations and a mask. Each StorageContainer
 * gives a storage type, a path or URL, flags, and path templates for delta and piece files whose
 * defaults come from AppConfig with built-in fallbacks. Save serializes the whole object graph to
 * the given Uri through JsonSerializerEx.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Solid.Common;
using Solid.Common.Json;

namespace Solid.Repository;

public class Catalog
{
    public class ConfigContainer
    {
        /// <summary>
        /// With NullValueHandling.Ignore a null list leaves the "remote" key out of the written
        /// JSON.
        /// </summary>
        [JsonProperty("remote", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(SingleOrArrayConverter<StorageContainer>))]
        public List<Catalog.StorageContainer>? Remote { get; set; }

        [JsonProperty("mask", NullValueHandling = NullValueHandling.Ignore)]
        public string? Mask { get; set; }
    }

    public class StorageContainer
    {
        /// <summary>
        /// The initializer runs on every construction, so AppConfig is read per instance; when the
        /// JSON carries a "deltaFormat" value, Newtonsoft assigns it after the constructor and it
        /// replaces this default.
        /// </summary>
        [JsonProperty("deltaFormat", NullValueHandling = NullValueHandling.Ignore)]
        public string? DeltaFormat { get; set; } =
            AppConfig.GetString("catalog.deltaFormat", DefaultDeltaFormat);

        public static readonly string DefaultDeltaFormat =
            "delta/{TargetInfoHash}/{SourceInfoHash}/{TargetDigest}.soliddelta";

        [JsonProperty("pieceFormat", NullValueHandling = NullValueHandling.Ignore)]
        public string? PieceFormat { get; set; } =
            AppConfig.GetString("catalog.pieceFormat", DefaultPieceFormat);

        public static readonly string DefaultPieceFormat =
            "pieces/{SubString:0,2,{TargetDigest}}/{TargetDigest}.solidpiece";

        public StorageContainer() { }

        /// <summary>
        /// Picks the storage type from the URI scheme: a file URI keeps its text in Path as "file",
        /// any other scheme in BaseUrl as "http". Piece storage appends "Piece", so an https URI
        /// with StorageType.Piece ends up as "httpPiece". OriginalString keeps the URI text as it
        /// was given.
        /// </summary>
        public StorageContainer(StorageType storageType, Uri publishUri)
        {
            if (publishUri.Scheme == Uri.UriSchemeFile)
            {
                StorageType = "file";
                Path = publishUri.OriginalString;
            }
            else
            {
                StorageType = "http";
                BaseUrl = publishUri.OriginalString;
            }

            if (storageType == Solid.Repository.StorageType.Piece)
            {
                StorageType += "Piece";
            }
        }

        /// <summary>
        /// Unlike most members here, "type" has no ignore setting and is written even when null.
        /// </summary>
        [JsonProperty("type")]
        public string? StorageType { get; set; }

        [JsonProperty("flags", NullValueHandling = NullValueHandling.Ignore)]
        public Piece.Flag Flags { get; set; }

        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)]
        public string? Path { get; set; }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string? Url { get; set; }

        [JsonProperty("baseUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string? BaseUrl { get; set; }
    }

    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("metafile")]
    public string? MetaFile { get; set; }

    [JsonProperty("config")]
    public ConfigContainer Config { get; set; } = new();

    public void Save(Uri location)
    {
        JsonSerializerEx.Save(this, location, false);
    }
}
