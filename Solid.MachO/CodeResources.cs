/*
 * Builds, reads and writes the CodeResources property list, which records hashes of bundle
 * resource files under "files" and "files2" along with the rules that chose them under "rules" and
 * "rules2". Open fills the four lists from an existing plist. ScanResources walks a bundle's
 * contents folder, matches each file against Rules and Rules2, and adds it to Files and Files2.
 * Generate rebuilds the plist from the lists; Save, Write and ToHash serialize only that plist, so
 * list changes reach output only after Generate. GetNestedResources separately lists nested
 * bundles and Mach-O files, innermost first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO
{
    public class CodeResources
    {
        /// <summary>
        /// Files pairs with Rules and the "files" key; Files2 pairs with Rules2 and the "files2"
        /// key.
        /// </summary>
        public List<ResourceFile> Files = new List<ResourceFile>();
        public List<ResourceFile> Files2 = new List<ResourceFile>();

        public List<ResourceRule> Rules = new List<ResourceRule>();
        public List<ResourceRule> Rules2 = new List<ResourceRule>();

        /// <summary>
        /// Backing plist used for both reading and writing; Open loads into it and Generate
        /// replaces its contents.
        /// </summary>
        private readonly Plist plist = new Plist();

        public static bool IsExcludedMetadata(string path)
        {
            var name = Path.GetFileName(path);
            // Matches the final path component only, so these names are skipped at any depth.
            return name == "_CodeSignature" || name == "_MASReceipt";
        }

        public void Open(string path)
        {
            using (var fileStream = File.OpenRead(path))
            {
                Open(fileStream);
            }
        }

        public void Open(Stream stream)
        {
            // Entries are appended to whatever the lists already hold, and a missing key leaves
            // its list unchanged.
            plist.Open(stream);

            var files = plist.GetValue("files", (Dictionary<string, object>)null);
            if (files != null)
            {
                foreach (var file in files)
                {
                    Files.Add(ResourceFile.FromKeyValuePair(file, false));
                }
            }

            var files2 = plist.GetValue("files2", (Dictionary<string, object>)null);
            if (files2 != null)
            {
                foreach (var file in files2)
                {
                    Files2.Add(ResourceFile.FromKeyValuePair(file, false));
                }                
            }

            var rules = plist.GetValue("rules", (Dictionary<string, object>)null);
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    Rules.Add(ResourceRule.FromKeyValuePair(rule));
                }
            }

            var rules2 = plist.GetValue("rules2", (Dictionary<string, object>)null);
            if(rules2 != null)
            {
                foreach (var rule in rules2)
                {
                    Rules2.Add(ResourceRule.FromKeyValuePair(rule));
                }
            }
        }

        public void Save(string path)
        {
            var directory = Path.GetDirectoryName(path);
            // Creates the _CodeSignature folder when it is missing, since a bundle being signed
            // for the first time may not have one.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (var fileStream = File.Create(path))
            {
                Save(fileStream);
            }
        }

        public void Save(Stream stream)
        {
            Write(stream);
        }

        public void Write(Stream stream)
        {
            plist.Save(stream);
        }

        public void Clear()
        {
            // Only the lists are cleared; the plist keeps its content until Generate runs.
            Files.Clear();
            Files2.Clear();

            Rules.Clear();
            Rules2.Clear();
        }

        public byte[] ToHash(string algorithm)
        {
            // Hashes the serialized plist bytes, the same bytes that Save writes.
            return Solid.Common.IO.StreamExtensions.WriteToArray(Write).ToHash(algorithm);
        }

        public void AddDefaultRules()
        {
            // Legacy rules for "files". In FindBestRule the omit rule for locversion.plist
            // excludes a matching file as soon as it is reached; among the other rules the highest
            // weight wins.
            var rules = new List<ResourceRule>
            {
                new ResourceRule("^Resources/", true),
                new ResourceRule("^Resources/.*\\.lproj/", optional: true, weight: 1000.0),
                new ResourceRule("^Resources/.*\\.lproj/locversion.plist$", omit: true, weight: 1100.0),
                new ResourceRule("^Resources/Base\\.lproj/", weight: 1010.0),
                new ResourceRule("^version.plist$", true)
            };
            Rules.AddRange(rules);

            // Rules for "files2": nested rules cover folders such as Frameworks, PlugIns and
            // MacOS, while Info.plist, PkgInfo and .DS_Store are omitted.
            var rules2 = new List<ResourceRule>
            {
                new ResourceRule(".*\\.dSYM($|/)", weight: 11.0),
                new ResourceRule("^(.*/)?\\.DS_Store$", omit: true, weight: 2000.0),
                new ResourceRule("^(Frameworks|SharedFrameworks|PlugIns|Plug-ins|XPCServices|Helpers|MacOS|Library/(Automator|Spotlight|LoginItems))/", weight: 10.0, nested: true),
                new ResourceRule("^.*", true),
                new ResourceRule("^Info\\.plist$", omit: true, weight: 20.0),
                new ResourceRule("^PkgInfo$", omit: true, weight: 20.0),
                new ResourceRule("^Resources/", weight: 20.0),
                new ResourceRule("^Resources/.*\\.lproj/", optional: true, weight: 1000.0),
                new ResourceRule("^Resources/.*\\.lproj/locversion.plist$", omit: true, weight: 1100.0),
                new ResourceRule("^Resources/Base\\.lproj/", weight: 1010.0),
                new ResourceRule("^[^/]+$", weight: 10.0, nested: true),
                new ResourceRule("^embedded\\.provisionprofile$", weight: 20.0),
                new ResourceRule("^version\\.plist$", weight: 20.0)
            };
            Rules2.AddRange(rules2);
        }

        private static void GenerateFiles(Plist plist, string name, List<ResourceFile> files, bool isVersion2)
        {
            var list = new Dictionary<string, object>();
            plist.SetValue(name, list);            
            foreach (var file in files)
            {
                var dict = file.ToDictionary(isVersion2);
                // Files whose ToDictionary returns null are left out.
                if (dict != null)
                {
                    var item = dict.FirstOrDefault(f => f.Key.ToString() == "hash");
                    // A dictionary holding only "hash" is written in compact form as the bare hash
                    // value; any other dictionary is written as is, keyed by the relative path.
                    if (dict.Count == 1)
                    {
                        if (!item.Equals(default(KeyValuePair<string, object>)))
                        {
                            list.Add(file.RelativePath, item.Value);
                            continue;
                        }
                    }
                    list.Add(file.RelativePath, dict);
                }
            }
           
        }

        private static void GenerateRules(Plist plist, string name, List<ResourceRule> rules)
        {
            var list = new Dictionary<string, object>();
            plist.SetValue(name, list);
            foreach (var rule in rules)
            {
                var dict = rule.ToDictionary();
                var item = dict.FirstOrDefault(f => f.Key.ToString() == "omit");
                // A rule whose dictionary holds only "omit" is stored as a plain boolean, the
                // negation of that omit value; other rules stay dictionaries keyed by their
                // expression.
                if (dict.Count == 1)
                {
                    if (!item.Equals(default(KeyValuePair<string, object>)))
                    {
                        list.Add(rule.Expression, !Convert.ToBoolean(item.Value));
                        continue;
                    }
                }
                list.Add(rule.Expression, dict);
            }
        }

        public void Generate()
        {
            // Clearing first discards content from a previously opened plist before the four
            // sections are regenerated.
            plist.Clear();

            GenerateFiles(plist, "files", Files, false);
            GenerateFiles(plist, "files2", Files2, true);

            GenerateRules(plist, "rules", Rules);
            GenerateRules(plist, "rules2", Rules2);
        }

        private static ResourceRule FindBestRule(List<ResourceRule> rules, ResourceFile file)
        {
            // The first matching omit rule ends the search whatever its weight; otherwise the
            // strictly heaviest match wins and ties keep the earlier rule. For example, a path
            // matching rules weighted 20, 1000 and 1010, none of them omitting, gets the 1010
            // rule; null means no rule matched and the caller skips the file.
            ResourceRule result = null;
            foreach (var rule in rules)
            {
                if (rule.IsMatch(file))
                {
                    if (rule.Omit)
                    {
                        result = rule;
                        break;
                    }
                    else
                    {
                        if (result == null || rule.Weight > result.Weight)
                        {
                            result = rule;
                        }
                    }
                }
            }
            return result;
        }

        public static int PrioritizeInfoPlist(string relativePath1, string relativePath2)
        {
            //resources/info.plist has to be expanded first, to prevent ios firmware/info.plist being created after resources/info.plist is hashed, thus omitting it
            if (relativePath1.StartsWith(Path.Join("Resources", "Info.plist")) && relativePath2.StartsWith($"Resources{Path.DirectorySeparatorChar}"))
            {
                return -1;
            }

            if (relativePath2.StartsWith(Path.Join("Resources", "Info.plist")) && relativePath1.StartsWith($"Resources{Path.DirectorySeparatorChar}"))
            {
                return 1;
            }

            // All other pairs fall back to plain string comparison.
            return relativePath1.CompareTo(relativePath2);
        }

        private static List<string> GetResourcesDir(string path, string ignore)
        {
            // Directories are descended only when they are real, not symbolic links and not
            // bundles; bundle folders, symlinked folders and files are returned as entries
            // themselves.
            var entries = Directory.GetFileSystemEntries(path, "*", SearchOption.TopDirectoryOnly);

            var resources = new List<string>();
            foreach (var entry in entries)
            {
                // ignore is compared case-insensitively with the full entry path, so it must be
                // given in the same full form as the enumerated paths.
                if (string.Compare(entry, ignore, true) == 0)
                {
                    continue;
                }
                if (IsExcludedMetadata(entry))
                {
                    continue;
                }
                var dInfo = new DirectoryInfo(entry);
                if (dInfo.Exists && !dInfo.IsSymbolic() && !AppBundle.IsValidExtension(entry))
                {
                    resources.AddRange(GetResourcesDir(entry, ignore));
                }
                else
                {
                    resources.Add(entry);
                }
            }
            return resources;
        }

        private static List<string> GetResources(string root, string ignore)
        {
            // Cuts off the root and its separator: with root "/b/Contents",
            // "/b/Contents/Resources/a.png" becomes "Resources/a.png".
            var resources = GetResourcesDir(root, ignore).Select(s => s[(root.Length + 1)..]);
            var list = resources.ToList();
            list.Sort(PrioritizeInfoPlist);
            return list;
        }

        public static List<string> GetNestedResources(string root, string current, string ignore)
        {
            // Results are relative to root, the outermost bundle, even while recursion walks
            // nested bundles through current.
            var list = new List<string>();
            var resources = GetResources(current, ignore);

            foreach (var resource in resources)
            {
                var pathInfo = new FileInfo(Path.Join(current, resource));
                // Directories that reach here are either nested bundles or symbolic-link folders;
                // only bundles are recursed into.
                if (pathInfo.IsDirectory())
                {
                    if (AppBundle.IsValidExtension(resource))
                    {
                        // A nested bundle's own contents are added before the bundle path itself,
                        // and its executable is passed as ignore, so it is not listed separately.
                        var nest = new AppBundleInfo(pathInfo.FullName);
                        var nested = GetNestedResources(root, nest.ContentsPath, nest.ExecutablePath);
                        list.AddRange(nested);

                        var nestRelativePath = pathInfo.FullName[(root.Length + 1)..];
                        list.Add(nestRelativePath);
                    }
                }
                else if (MachO.IsValid(pathInfo.FullName))
                {
                    // Non-directory entries are kept only when MachO.IsValid accepts them.
                    var machoRelativePath = pathInfo.FullName[(root.Length + 1)..];
                    list.Add(machoRelativePath);
                }
            }

            return list;
        }

        public void ScanResources(string root, string ignore)
        {
            var resources = GetResources(root, ignore);
            foreach (var resource in resources)
            {
                var file = new ResourceFile(root, resource);
                // Files that Populate rejects are dropped from both lists.
                if (file.Populate())
                {
                    // Cloned before either rule is applied, so the two lists get independent
                    // objects, each with its own Optional flag.
                    var file2 = file.Clone(false);

                    // Rules2 decides Files2 and Rules decides Files, so a file can end up in one
                    // list, both, or neither.
                    var rule2 = FindBestRule(Rules2, file);
                    if (rule2 != null && !rule2.Omit)
                    {
                        file.Optional = rule2.Optional;
                        Files2.Add(file);
                    }
                    
                    var rule = FindBestRule(Rules, file2);
                    if (rule != null && !rule.Omit)
                    {
                        file2.Optional = rule.Optional;
                        Files.Add(file2);
                    }
                }
            }
        }

        public void VerifyResources(string root)
        {
            var result = true;

            // Every entry is checked even after a failure, and then a single InvalidDataException
            // reports the overall result.
            foreach (var file in Files.Concat(Files2))
            {
                if (!file.Verify(root))
                {
                    result = false;
                }
            }

            if (!result)
            {
                throw new InvalidDataException("Code resources verification failed");
            }
        }
    }
}
