/*
 * Derives the standard paths inside an application or framework bundle from its root directory and
 * Info.plist. It tolerates flat layouts by falling back to the root when the Contents,
 * Versions/Current, Resources or MacOS folders are absent. ExecutableName and GetIdentifier open
 * Info.plist lazily if none has been assigned, so the type works on its own, as
 * CodeResources.GetNestedResources uses it for nested bundles.
 */
using System.Collections.Generic;
using System.IO;

namespace Solid.MachO
{
    public class AppBundleInfo
    {
        /// <summary>
        /// Bundle root directory; every path property is recomputed from it on each access.
        /// </summary>
        protected string appDir;

        public Plist InfoPlist;

        public AppBundleInfo()
        {
        }

        public AppBundleInfo(string sourceAppDir)
        {
            appDir = sourceAppDir;
        }

        public AppBundleInfo(DirectoryInfo sourceAppDir)
        {
            appDir = sourceAppDir.FullName;
        }

        /// <summary>
        /// Decided by the root's extension: "Foo.framework" counts as a framework, while "Foo.app"
        /// does not.
        /// </summary>
        public bool IsFramework => Path.GetExtension(appDir).StartsWith(".framework", System.StringComparison.OrdinalIgnoreCase);

        public string ContentsPath
        {
            get
            {
                // Apps use Contents when present and frameworks use Versions/Current; either falls
                // back to the root, so "/x/Foo.framework" without Versions/Current resolves to
                // "/x/Foo.framework" itself.
                if (!IsFramework)
                {
                    var contents = Path.Combine(appDir, "Contents");
                    if (Directory.Exists(contents))
                    {
                        return contents;
                    }
                }
                else
                {
                    var version = Path.Combine(appDir, "Versions", "Current");
                    if (Directory.Exists(version))
                    {
                        return version;
                    }
                }
                return appDir;
            }
        }

        public string ResourcesPath
        {
            get
            {
                var resources = Path.Combine(ContentsPath, "Resources");
                if (Directory.Exists(resources))
                {
                    return resources;
                }
                return ContentsPath;
            }
        }

        public string LibrariesPath
        {
            get
            {
                // Unlike ContentsPath and ResourcesPath, the Libraries and Frameworks paths are
                // returned without checking that they exist.
                return Path.Combine(ContentsPath, "Libraries");
            }
        }

        public string FrameworksPath
        {
            get
            {
                return Path.Combine(ContentsPath, "Frameworks");
            }
        }

        public string InfoPlistPath
        {
            get
            {
                // Frameworks keep Info.plist in the resources folder, while apps keep it directly
                // in the contents folder.
                if (IsFramework)
                {
                    return Path.Combine(ResourcesPath, "Info.plist");
                }
                return Path.Combine(ContentsPath, "Info.plist");
            }
        }

        public string CodeResourcesPath
        {
            get
            {
                return Path.Combine(ContentsPath, "_CodeSignature", "CodeResources");
            }
        }

        public string SignedTicketPath
        {
            get
            {
                // The ticket file sits directly in the contents folder, beside _CodeSignature
                // rather than inside it.
                return Path.Combine(ContentsPath, "CodeResources");
            }
        }

        public string CodePath
        {
            get
            {
                // Only apps look for a MacOS folder; framework binaries live in the contents
                // folder.
                if (!IsFramework)
                {
                    var macos = Path.Combine(ContentsPath, "MacOS");
                    if (Directory.Exists(macos))
                    {
                        return macos;
                    }
                }
                return ContentsPath;
            }
        }

        public string ExecutableName
        {
            get
            {
                // Loads Info.plist from disk only when no plist has been assigned yet.
                if (InfoPlist == null)
                {
                    InfoPlist = new Plist(InfoPlistPath);
                }
                return InfoPlist.GetValue("CFBundleExecutable").ToString();
            }
        }

        public string ExecutablePath => Path.Combine(CodePath, ExecutableName);

        public string GetIdentifier()
        {
            if (InfoPlist == null)
            {
                InfoPlist = new Plist(InfoPlistPath);
            }
            return InfoPlist.GetValue("CFBundleIdentifier").ToString();
        }

        public List<string> GetNestedResources()
        {
            // The bundle's own executable is the excluded path, so only other Mach-O files and
            // nested bundles are returned.
            return CodeResources.GetNestedResources(appDir, ContentsPath, ExecutablePath);
        }
    }
}
