/*
 * Uri extensions that normalize trailing separators, join and resolve relative or '~' home
 * locations, and walk parent paths. They also route listing, metadata, reading, saving and
 * deletion to a per-scheme handler: UriFile, UriHTTP, UriS3, UriS3Velrerix, UriNS, or a base64
 * console line for "stdin" reads. Routed calls check IsSupported, which accepts schemes in the
 * configured "uri.schemes" list or URIs matching the "uri.allow" masks. A trailing '/' marks a
 * directory, which List enumerates and ToReadableStream refuses. Per-location settings use
 * "scheme.authority.key" names, feeding publish redirection and credentials.
 */
using Solid.Common.IO;


using Solid.Common.Uris;
using Solid.Common.Expression;
using System.Collections.Generic;

namespace Solid.Common.Extensions
{
    public static class UriExtensions
    {
        /// <summary>
        /// Explicit means the original text began with "file:". The implicit case below means Uri
        /// parsed a plain local path, such as "/tmp/x", into the file scheme.
        /// </summary>
        private static bool IsExplicitFileUri(this Uri baseLocation)
        {
            return (baseLocation.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase) && baseLocation.OriginalString.StartsWith("file:", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsImplicitFileUri(this Uri baseLocation)
        {
            return (baseLocation.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase) && !baseLocation.OriginalString.StartsWith("file:", StringComparison.OrdinalIgnoreCase));
        }

        private static Uri FromLocalPath(string localPath)
        {
            // The path is made absolute, and a trailing separator is added when it names an
            // existing directory for which IsSymbolic returns false. The resulting Uri then reads
            // as a directory to the trailing-'/' checks in this class.
            var fullPath = Path.GetFullPath(localPath);
            var directory = new DirectoryInfo(fullPath);

            if (!fullPath.EndsWith(Path.DirectorySeparatorChar) && directory.Exists && !directory.IsSymbolic())
            {
                fullPath += Path.DirectorySeparatorChar;
            }

            return new Uri(fullPath);
        }


        

        public static Uri FixSlash(this Uri baseLocation)
        {
            return baseLocation.FixSlash(true);
        }

        public static Uri FixSlash(this Uri baseLocation, bool append)
        {
            string path = baseLocation.IsImplicitFileUri() ? baseLocation.OriginalString.FixSlash(append) : baseLocation.OriginalString.FixUrlSlash(append);
            return new Uri(path);
        }

        public static Uri StripTrailingSegment(this Uri uri, string segmentToStrip)
        {
            if (string.IsNullOrEmpty(segmentToStrip))
            {
                return uri;
            }

            var segments = uri.ToString().TrimEnd('/').Split('/');

            // Check if the last segment (directory or file name) matches segmentToStrip
            if (segments.Length > 0 && segments[^1].Equals(segmentToStrip, StringComparison.OrdinalIgnoreCase))
            {
                // Remove the last segment
                var newPath = string.Join("/", segments[..^1]) + "/";
                Uri newUri;
                
                // Create a new URI with the stripped path
                if (!Uri.TryCreate(uri, newPath, out newUri))
                {
                    return new Uri(newPath, UriKind.RelativeOrAbsolute);
                }

                return newUri;
            }

            return uri;
        }

        public static Uri Join(this Uri baseLocation, string relativePath)
        {
            baseLocation = baseLocation.FixSlash(true);
            if (baseLocation.IsExplicitFileUri())
            {
                baseLocation = new(baseLocation.LocalPath);
            }

            relativePath = relativePath?.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return new Uri(baseLocation, relativePath);
        }

        public static Uri Resolve(this Uri baseLocation, string location)
        {
            if (location.StartsWith('~'))
            {
                // A leading '~' is replaced by the directory from AppConstants.GetUserHome, so
                // "~/data" becomes that directory combined with "data", normalized by
                // FromLocalPath.
                return FromLocalPath(Path.Combine(AppConstants.GetUserHome(), location[1..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            }

            // Only a well-formed absolute string is used alone; anything else, including a
            // relative path, is resolved against baseLocation.
            var target = Uri.IsWellFormedUriString(location, UriKind.Absolute) ? new Uri(location) : new Uri(baseLocation, location);

            // Non-file targets, and file targets on a remote host or UNC share, are returned
            // without local normalization.
            if (!target.IsFile)
            {
                return target;
            }

            if (!target.IsLoopback || target.IsUnc)
            {
                return target;
            }

            // This is a local drive...
            if (target.LocalPath.StartsWith("/~"))
            {
                // A home marker that ended up inside a local file path appears as a leading "/~"
                // and is mapped to the home directory as well.
                return FromLocalPath(Path.Combine(AppConstants.GetUserHome(), target.LocalPath[2..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            }

            // Rebuilding from LocalPath lets FromLocalPath add the directory separator when the
            // target is an existing directory.
            return FromLocalPath(target.LocalPath);
        }

        /// <summary>
        /// Get the ancestors of the Uri, from its direct parent up to and including rootUri.
        /// If rootUri is never reached, all ancestors are returned.
        /// </summary>
        public static Uri[] Ancestors(this Uri uri, Uri rootUri)
        {
            var ret = new HashSet<Uri>();

            var rootPath = rootUri.AbsolutePath.FixUrlSlash();

            var parent = uri.Parent();
            while (parent != null)
            {
                ret.Add(parent);
                if (rootPath.Equals(parent.AbsolutePath.FixUrlSlash(), StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                parent = parent.Parent();
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Return the direct parent of a Uri
        /// </summary>
        /// <returns>Null if the uri is at the root</returns>
        public static Uri Parent(this Uri uri)
        {
            // Segments always start with "/", so a single segment means the root path.
            if (uri.Segments.Length == 1)
            {
                return null;
            }

            var absoluteUri = uri.GetLeftPart(UriPartial.Path);
            var lastSegmentLength = uri.Segments.Last().Length;
            return new Uri(absoluteUri.Substring(0, absoluteUri.Length - lastSegmentLength));
        }

        /// <summary>
        /// Schemes from the "uri.schemes" setting, lowercased and trimmed, with a default list when
        /// the setting is unset; read once when the type is initialized.
        /// </summary>
        private static readonly string[] supported = [.. AppConfig.GetString("uri.schemes", "file,http,https,s3,velrerix+s3,ns,stdin").ToLowerInvariant().Split(',').Select(p => p.Trim())];
        /// <summary>
        /// Wildcard masks from "uri.allow", matched case-insensitively against the full absolute
        /// URI, with '!' exclusions as in CompareWildcards. They are empty by default, so only
        /// listed schemes pass.
        /// </summary>
        private static readonly string[] allowed = AppConfig.GetStringArray("uri.allow", []);

        /// <summary>
        /// Checks if the specified location is supported.
        /// </summary>
        /// <remarks>If the scheme is not in the supported list, the location is evaluated against custom
        /// patterns defined in the configuration.</remarks>
        /// <param name="location">The URI to evaluate for support. Must not be null and must have a valid scheme.</param>
        /// <returns>True if the location's scheme is supported or if the location matches custom wildcard patterns;
        /// otherwise, false.</returns>
        public static bool IsSupported(this Uri location)
        {
            // Check if the scheme is explicitly supported
            if( supported.Contains(location.Scheme.ToLowerInvariant()))
            {
                // The comparison is case-insensitive because the scheme is lowercased like the
                // stored list.
                return true;
            }

            // Check if the location matches any of the custom wildcard patterns
            return location.AbsoluteUri.ToString().CompareWildcards(allowed, true);
        }

        /// <summary>
        /// Check if a location exists
        /// </summary>
        /// <param name="location">Location to test</param>
        /// <param name="allowDirectory">This indicates if we should accept a directory as an existing location</param>
        /// <returns>True if location exists, otherwise false</returns>
        public static bool Exists(this Uri location, bool allowDirectory = false)
        {
            // Existence is inferred from Info succeeding. Only FileNotFoundException means absent,
            // so an unsupported scheme still throws NotSupportedException, and allowDirectory
            // decides whether a directory counts.
            try
            {
                location.Info(allowDirectory);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        public static void List(this Uri location, List<UriInfo> uris, UriListFlag flags, Uri startAfter = null, int limit = 0)
        {
            // A location without a trailing '/' is a single item. Its Info, with directories not
            // allowed, is added under a lock on the shared list, and nothing is enumerated.
            if(!location.AbsoluteUri.EndsWith('/'))
            {
                var loc = location.Info();
                lock (uris)
                    uris.Add(loc);
                return;
            }
            if( !location.IsSupported())
            {
                throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");
            }
            // Only file listings receive flags. http and https pass IsSupported but have no list
            // branch, so listing them throws below.
            if( location.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                UriFile.List(location, uris, flags, startAfter, limit);
            }
            else if( location.Scheme.Equals("s3", StringComparison.OrdinalIgnoreCase))
            {
                UriS3.List(location, uris, startAfter, limit);
            }
            else if (location.Scheme.Equals("velrerix+s3", StringComparison.OrdinalIgnoreCase))
            {
                UriS3Velrerix.List(location, uris, startAfter, limit);
            }
            else if( location.Scheme.Equals("ns", StringComparison.OrdinalIgnoreCase))
            {
                UriNS.List(location, uris, startAfter, limit);
            }
            else
            {
                throw new NotSupportedException($"Unsupported list scheme ({location.Scheme})");
            }

            // An empty first page (no startAfter) means the location does not exist. The count
            // covers the whole list, so items already in it before the call prevent this
            // exception.
            if(null == startAfter && uris.Count == 0)
            {
                throw new FileNotFoundException("Location not found", location.OriginalString);
            }
        }

        public static UriInfo Info(this Uri location, bool allowDirectory = false)
        {
            if (!location.IsSupported())
            {
                throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");
            }

            if (location.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                return UriFile.Info(location, allowDirectory);
            }

            if (location.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || 
                location.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return UriHTTP.Info(location, allowDirectory);
            }

            if (location.Scheme.Equals("s3", StringComparison.OrdinalIgnoreCase))
            {
                return UriS3.Info(location, allowDirectory);
            }

            if (location.Scheme.Equals("velrerix+s3", StringComparison.OrdinalIgnoreCase))
            {
                return UriS3Velrerix.Info(location, allowDirectory);
            }

            if (location.Scheme.Equals("ns", StringComparison.OrdinalIgnoreCase))
            {
                return UriNS.Info(location, allowDirectory);
            }

            // Schemes with no branch, such as "stdin" or those accepted only through the
            // "uri.allow" masks, end here.
            throw new NotSupportedException($"Unsupported readable scheme ({location.Scheme})");
        }

        private static Uri GetPublishLocation(Uri location)
        {
            // Reads the "<scheme>.<authority>.publishFormat" setting; an empty or missing value
            // means no redirection.
            var publishFormat = location.GetConfigString("publishFormat", "");
            if (string.IsNullOrEmpty(publishFormat))
            {
                return null;
            }

            // The format is expanded with localPath, authority and original as variables. It must
            // yield an absolute Uri string, since the single-argument Uri constructor rejects
            // relative text.
            return new Uri(publishFormat.ExpandExpression(ExpressionFunctionFlags.Basic, new Dictionary<string, object>
            {
                { "localPath" , location.LocalPath },
                { "authority", location.Authority },
                { "original", location.OriginalString }
            }));
        }

        public static UriStream ToSeekableStream(this Uri location, long startPosition = 0)
        {
            // The source, from startPosition on, is copied into a DiskBackedMemoryStream and
            // rewound, giving a seekable stream. length is read from the source before copying,
            // and the source is disposed afterwards.
            var ms = new DiskBackedMemoryStream();
            long length = 0;

            using (var stream = location.ToReadableStream(startPosition))
            {

                length = stream.Length;
                stream.CopyTo(ms);
                ms.Position = 0;
            }

            return new(ms, length, location);
        }

        public static UriStream ToReadableStream(this Uri location, long startPosition = 0)
        {
            // A trailing '/' marks a directory, which has no content stream.
            if (location.AbsoluteUri.EndsWith('/'))
            {
                throw new NotSupportedException($"Unable to create a stream from a directory ({location.OriginalString})");
            }

            if (!location.IsSupported())
            {
                throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");
            }

            // file, http and https are read directly. The publish redirection below applies only
            // to the remaining schemes.
            if (location.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                return UriFile.ToReadableStream(location, startPosition);
            }

            if (location.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                location.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return UriHTTP.ToReadableStream(location, startPosition);
            }

            // When a publishFormat is configured, reading goes to the expanded location instead,
            // which passes through this method again with the same start position.
            var publishLocation = GetPublishLocation(location);
            if (publishLocation != null)
            {
                return publishLocation.ToReadableStream(startPosition);
            }

            if (location.Scheme.Equals("s3", StringComparison.OrdinalIgnoreCase))
            {
                return UriS3.ToReadableStream(location, startPosition);
            }

            if (location.Scheme.Equals("velrerix+s3", StringComparison.OrdinalIgnoreCase))
            {
                return UriS3Velrerix.ToReadableStream(location, startPosition);
            }

            if (location.Scheme.Equals("ns", StringComparison.OrdinalIgnoreCase))
            {
                return UriNS.ToReadableStream(location, startPosition);
            }

            if (location.Scheme.Equals("stdin", StringComparison.OrdinalIgnoreCase))
            {
                // The prompt is logged before the host check. The resulting stream is one whole
                // console line, trimmed and decoded from base64, and only a loopback host is
                // accepted.
                Logging.Log.Report(Logging.LogMessageType.Input, $"Waiting for base64 input", new OrderedDictionary<string, object>
                {
                    { "source", location }
                });
                if (!location.IsLoopback)
                {
                    throw new NotSupportedException($"Unsupported host ({location.Host})");
                }

                var ms = new MemoryStream(Convert.FromBase64String(ConsoleProgram.ReadLine().Trim()));
                return new(ms, ms.Length, location);
            }

            throw new NotSupportedException($"Unsupported readable scheme ({location.Scheme})");
        }

        public static void Save(this Uri location, Stream inputStream)
        {
            if (!location.IsSupported())
            {
                throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");
            }

            // Only file, s3, velrerix+s3 and ns are writable; http and https pass IsSupported but
            // reach the final throw.
            if (location.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                UriFile.Save(location, inputStream);
                return;
            }
            
            if (location.Scheme.Equals("s3", StringComparison.OrdinalIgnoreCase))
            {
                UriS3.Save(location, inputStream);
                return;
            }

            if (location.Scheme.Equals("velrerix+s3", StringComparison.OrdinalIgnoreCase))
            {
                UriS3Velrerix.Save(location, inputStream);
                return;
            }

            if (location.Scheme.Equals("ns", StringComparison.OrdinalIgnoreCase))
            {
                UriNS.Save(location, inputStream);
                return;
            }

            throw new NotSupportedException($"Unsupported writable scheme ({location.Scheme})");
        }

        public static void Delete(this Uri location)
        {
            if (!location.IsSupported())
            {
                throw new NotSupportedException($"Unsupported scheme ({location.Scheme})");
            }

            // Deletion covers the same four schemes as Save.
            if (location.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
            {
                UriFile.Delete(location);
                return;
            }

            if (location.Scheme.Equals("s3", StringComparison.OrdinalIgnoreCase))
            {
                UriS3.Delete(location);
                return;
            }

            if (location.Scheme.Equals("velrerix+s3", StringComparison.OrdinalIgnoreCase))
            {
                UriS3Velrerix.Delete(location);
                return;
            }

            if (location.Scheme.Equals("ns", StringComparison.OrdinalIgnoreCase))
            {
                UriNS.Delete(location);
                return;
            }

            throw new NotSupportedException($"Unsupported deletable scheme ({location.Scheme})");
        }

        public static string GetConfigString(this Uri location, string key, string defaultValue = "")
        {
            return AppConfig.GetString($"{location.Scheme}.{location.Authority}.{key}", defaultValue);
        }
        public static int GetConfigInt(this Uri location, string key, int defaultValue = 0)
        {
            return AppConfig.GetInt($"{location.Scheme}.{location.Authority}.{key}", defaultValue);
        }
        public static bool GetConfigBool(this Uri location, string key, bool defaultValue = default)
        {
            return AppConfig.GetBool($"{location.Scheme}.{location.Authority}.{key}", defaultValue);
        }
        public static double GetConfigDouble(this Uri location, string key, double defaultValue = 0)
        {
            return AppConfig.GetDouble($"{location.Scheme}.{location.Authority}.{key}", defaultValue);
        }
        public static string[] GetConfigStringArray(this Uri location, string key, string[] defaultValue = null)
        {
            return AppConfig.GetStringArray($"{location.Scheme}.{location.Authority}.{key}", defaultValue);
        }

        public static string User(this Uri location)
        {
            // Credentials come from the same per-scheme, per-authority settings and are empty when
            // not configured.
            return location.GetConfigString("user", "");
        }

        public static string Password(this Uri location)
        {
            return location.GetConfigString("password", "");
        }
    }
}
