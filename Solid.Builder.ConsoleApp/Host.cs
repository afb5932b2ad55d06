using Newtonsoft.Json;

using Solid.Common;
using Solid.Common.Extensions;
using Solid.Common.Logging;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Solid.Builder.ConsoleApp
{
    /// <summary>
    /// Builds a branded host: a copy of the host with the packaged skin (SkinStore) and the version information
    /// (a DataStore block holding it as JSON) appended; for a .app host both go into Contents/Resources/skin.
    /// </summary>
    public static class Host
    {
        public static bool Build(string hostPath, string skinPath, string outputPath, IDictionary<string, string> versionInfo,
            string iconPath, X509Certificate2Collection certificates, Uri timestampUri, bool addDataStore, IProgress<AsyncStatus> progress)
        {
            // A missing skin directory fails before anything is copied, so no partial output is
            // left behind.
            if (!Directory.Exists(skinPath))
                throw new DirectoryNotFoundException($"Skin not found ({skinPath})");

            byte[] skin = null;
            SkinStore.Package(new DirectoryInfo(skinPath), ref skin, "*");
            byte[] version = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(versionInfo));
            // The store is at least DefaultSize and grows to the JSON length plus 1024 when the
            // JSON is larger. For example, 3000 bytes of JSON needs 4024 bytes, and the store
            // takes the larger of that and DefaultSize.
            byte[] store = DataStore.GetBytes(Math.Max(DataStore.DefaultSize, version.Length + 1024), version);

            string target;
            if (Directory.Exists(hostPath))
            {
                // A directory host is treated as a .app bundle and copied whole. The skin then
                // goes into a separate file inside it.
                new DirectoryInfo(hostPath).Copy(new DirectoryInfo(outputPath), true, true);
                target = Path.Combine(outputPath, "Contents", "Resources", "skin");
                // File.Delete throws when the folder is missing, so the folder is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Deleting first keeps the append below from stacking a new skin onto one copied
                // from the host.
                File.Delete(target);
            }
            else if (File.Exists(hostPath))
            {
                File.Copy(hostPath, outputPath, true);
                target = outputPath;
            }
            else
            {
                throw new FileNotFoundException("Host not found", hostPath);
            }

            // The skin is written first and the store last; this order is the layout of the
            // appended data.
            using (var output = new FileStream(target, FileMode.Append, FileAccess.Write))
            {
                output.Write(skin, 0, skin.Length);
                output.Write(store, 0, store.Length);
            }

            progress.Report("Built", new OrderedDictionary<string, object>
            {
                { "outputPath", outputPath },
                { "skinSize", skin.Length }
            });

            // Failures throw, so the result is always true.
            return true;
        }
    }
}
