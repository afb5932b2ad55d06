/*
 * Models a catalog as JSON: an id, a metafile reference and a config with an optional remote
 * storage written with a "type" tag. Each storage subclass fixes that tag in its constructor, and
 * a "mux" storage lists "httppiece" storages, each with a URL and flag bits.
 */
using Newtonsoft.Json;

namespace Solid.Common
{
  public class Catalog
  {
    public class ConfigContainer
    {
      [JsonProperty("remote", NullValueHandling = NullValueHandling.Ignore)]
      public StorageContainer Remote { get; set; }
    }

    public class StorageContainer
    {
      [JsonProperty("type")]
      public string StorageType { get; set; }
    }

    public class StorageMuxContainer : StorageContainer
    {
      public StorageMuxContainer() { StorageType = "mux"; }

      [JsonProperty("storages")]
      public System.Collections.Generic.List<StorageHttpPieceContainer> Storages = new System.Collections.Generic.List<StorageHttpPieceContainer>();
    }

    /// <summary>
    /// These are bit flags, so one storage can combine them; by default Newtonsoft writes the
    /// combined value as an integer, so Pad | GZip is written as 3.
    /// </summary>
    [System.Flags]
    public enum StorageFlag
    {
      None = 0,
      Pad = 1 << 0,
      GZip = 1 << 1,
      VCDiff = 1 << 2
    }

    public class StorageHttpPieceContainer : StorageContainer
    {
      public StorageHttpPieceContainer() { StorageType = "httppiece"; }

      [JsonProperty("url")]
      public string Url { get; set; }

      [JsonProperty("flags")]
      public StorageFlag Flags { get; set; }
    }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("metafile")]
    public string MetaFile { get; set; }

    [JsonProperty("config")]
    public ConfigContainer Config = new ConfigContainer();
  }
}
