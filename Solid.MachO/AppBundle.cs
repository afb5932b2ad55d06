/*
 * Loads, edits, signs and writes back a macOS application or framework bundle on disk. Load uses
 * the inherited AppBundleInfo path properties to open Info.plist, the main Mach-O executable as a
 * Universal object, and any existing CodeResources. Sign rebuilds CodeResources in memory and
 * signs the executable. Save then writes the plist, resources and executable either to the bundle
 * directory or to a copy of it. Universal calls back into GetSpecialHash, so the Info.plist and
 * CodeResources hashes in the signature come from the in-memory state at the moment of signing.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using Solid.Common.Extensions;
using Solid.Common.IO;
using Solid.Common.Logging;
using Solid.Common.Signing;

namespace Solid.MachO
{
    public class AppBundle : AppBundleInfo
    {
        /// <summary>
        /// Parsed main executable; it is null until Load succeeds, and Save skips writing both code
        /// resources and the executable while it is null.
        /// </summary>
        public Universal Executables;

        /// <summary>
        /// Null when the bundle had no _CodeSignature/CodeResources at load time; every call to
        /// Sign replaces it with a freshly scanned instance.
        /// </summary>
        private CodeResources codeResources;

        /// <summary>
        /// Executable path as resolved at Load time, kept so that a later change of
        /// CFBundleExecutable can be detected and the old binary removed.
        /// </summary>
        private string originalExecutablePath;

        /// <summary>
        /// Starts with an empty plist, so InfoPlist is never null here and ExecutableName never
        /// lazily reloads it from disk.
        /// </summary>
        public AppBundle()
        {
            InfoPlist = new Plist();
        }

        public AppBundle(string sourceAppDir)
            :this()
        {
            Load(sourceAppDir);
        }

        public AppBundle(DirectoryInfo sourceAppDir)
            : this()
        {
            Load(sourceAppDir);
        }

        public string Identifier
        {
            get
            {
                // Falls back to CFBundleExecutable when CFBundleIdentifier is absent, and yields
                // null when neither key exists; the setter writes only CFBundleIdentifier.
                return InfoPlist.GetValue("CFBundleIdentifier", InfoPlist.GetValue("CFBundleExecutable", (object)null))?.ToString();
            }
            set
            {
                InfoPlist.SetValue("CFBundleIdentifier", value);
            }
        }

        public static bool IsValidExtension(string path)
        {
            // A case-insensitive suffix test; GetResourcesDir and GetNestedResources use it to
            // treat .app and .framework directories as nested bundles rather than plain folders.
            return path.EndsWith(".app", System.StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".framework", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string CleanId(string id)
        {
            // Removes diacritics first, then drops every character other than ASCII letters,
            // digits, '-' and '.', then trims leading and trailing dots; for example " .my app!."
            // becomes "myapp".
            var regex = new Regex(@"[^a-zA-Z0-9-.]");
            return regex.Replace(id.RemoveDiacritics(), "").Trim('.');
        }

        public static bool IsCleanId(string id)
        {
            // Checks only the character set, so an id with leading or trailing dots still counts
            // as clean even though CleanId would remove those dots.
            var regex = new Regex(@"[^a-zA-Z0-9-.]");
            return !regex.IsMatch(id);
        }

        public void SetInfoPlistString(string key, string value)
        {
            // Searches the whole bundle directory recursively, so every localized
            // InfoPlist.strings copy receives the same value.
            var infoFiles = Directory.GetFiles(appDir, "InfoPlist.strings", SearchOption.AllDirectories);
            foreach (var file in infoFiles)
            {
                var reader = new StreamReader(File.OpenRead(file));
                var line = string.Empty;
                var output = string.Empty;
                while ((line = reader.ReadLine()) != null)
                {
                    // This is a prefix match: any line starting with the key text is replaced
                    // whole by a key = "value"; assignment.
                    if (line.StartsWith(key))
                    {
                        line = $"{key} = \"{value}\";";
                    }
                    // Lines are rejoined with a line feed, so the rewritten file ends with a
                    // newline whatever its original line endings were.
                    output += line + "\n";
                }
                reader.Close();

                // Truncate reopens the existing file empty; the reader was closed first, so the
                // file is no longer held open.
                var writer = new StreamWriter(File.Open(file, FileMode.Truncate));
                writer.Write(output);
                writer.Close();
            }
        }

        public void SetNotarizationTicket(string signedTicket)
        {
            // The ticket arrives Base64-encoded; FromBase64String throws FormatException on
            // malformed input before anything is written.
            File.WriteAllBytes(SignedTicketPath, System.Convert.FromBase64String(signedTicket));
        }

        /// <summary>
        /// Deletes the old executable only when it still exists, differs from the current
        /// ExecutablePath and sits in the same directory, that is, when CFBundleExecutable was
        /// changed in place. After Save to another directory the two paths lie in different
        /// directories, so nothing is deleted.
        /// </summary>
        private void DeleteOriginalIfRenamed()
        {
            if (!File.Exists(originalExecutablePath))
            {
                return;
            }

            if (string.Compare(ExecutablePath, originalExecutablePath) == 0)
            {
                return;
            }

            if (string.Compare(Path.GetDirectoryName(ExecutablePath), Path.GetDirectoryName(originalExecutablePath)) == 0)
            {
                File.Delete(originalExecutablePath);
            }
        }

        public void Copy(string targetAppDir)
        {
            Copy(new DirectoryInfo(targetAppDir));
        }

        public void Copy(DirectoryInfo targetAppDir)
        {
            Copy(new DirectoryInfo(appDir), targetAppDir);
        }

        public static void Copy(string sourceAppDir, string targetAppDir)
        {
            Copy(new DirectoryInfo(sourceAppDir), new DirectoryInfo(targetAppDir));
        }

        public static void Copy(DirectoryInfo sourceAppDir, DirectoryInfo targetAppDir)
        {
            // The case-insensitive full-path comparison makes copying a bundle onto itself a
            // no-op.
            if (string.Compare(sourceAppDir.FullName, targetAppDir.FullName, true) == 0)
            {
                return;
            }

            if (!targetAppDir.Exists)
            {
                targetAppDir.Create();
            }
            sourceAppDir.Copy(targetAppDir, true, true);
        }

        public void Load(string sourceAppDir, IProgress<AsyncStatus> progress = null)
        {
            Load(new DirectoryInfo(sourceAppDir));
        }

        public void Load(DirectoryInfo sourceAppDir)
        {
            Log.Report("Loading application bundle", new OrderedDictionary<string, object>
            {
                { "path", sourceAppDir.FullName }
            });
            // appDir must be set before InfoPlistPath and ExecutablePath are read, because both
            // derive from it. The plist must also be open before ExecutablePath is read, since the
            // executable name comes from CFBundleExecutable.
            appDir = sourceAppDir.FullName;

            InfoPlist.Open(InfoPlistPath);

            originalExecutablePath = ExecutablePath;
            if (!File.Exists(originalExecutablePath))
            {
                throw new FileNotFoundException("Could not locate macho", originalExecutablePath);
            }
            // GetSpecialHash is passed as a callback so Universal can request the Info.plist and
            // resource directory hashes later.
            Executables = new Universal(originalExecutablePath, GetSpecialHash);

            // An unsigned bundle has no CodeResources file; codeResources then stays null and
            // Verify skips the resource checks.
            if (File.Exists(CodeResourcesPath))
            {
                codeResources = new CodeResources();
                codeResources.Open(CodeResourcesPath);
            }
        }
        
        public void Save()
        {
            Save((DirectoryInfo)null);
        }

        public void Save(string targetAppDir, IProgress<AsyncStatus> progress = null)
        {
            Save(new DirectoryInfo(targetAppDir));
        }

        public void Save(DirectoryInfo targetAppDir)
        {
            Log.Report("Saving application bundle", new OrderedDictionary<string, object>
            {
                { "path", targetAppDir?.FullName ?? appDir }
            });
            // Copying first means the later writes overwrite the plist, resources and executable
            // inside the copy, leaving the source bundle untouched.
            if (targetAppDir != null)
            {
                Copy(targetAppDir);
                appDir = targetAppDir.FullName;
            }

            DeleteOriginalIfRenamed();

            InfoPlist.Save(InfoPlistPath);
            if (Executables != null)
            {
                // CodeResources is written before the executable; both go to paths under the
                // current appDir, which already points at the target when one was given.
                codeResources?.Save(CodeResourcesPath);
                Executables?.Save(ExecutablePath);

                var fileInfo = new FileInfo(ExecutablePath);
                fileInfo.SetExecutableAttribute();
            }
        }

        public void Verify()
        {
            Log.Report("Verifying app bundle");
            codeResources?.VerifyResources(ContentsPath);
            Executables.Verify();
        }

        /// <summary>
        /// Callback for Universal: the Info slot gets the hash of the in-memory plist and the
        /// ResourceDir slot gets the current CodeResources hash, in the requested algorithm. Any
        /// other slot, or a missing source, yields null. Because the field is read at call time,
        /// the CodeResources rebuilt by Sign is the one that gets hashed.
        /// </summary>
        private byte[] GetSpecialHash(CodeSignSlotType slotType, string algorithm)
        {
            if (slotType == CodeSignSlotType.Info && InfoPlist != null)
            {
                return InfoPlist.ToHash(algorithm);
            }
            else
            if (slotType == CodeSignSlotType.ResourceDir && codeResources != null)
            {
                return codeResources.ToHash(algorithm);
            }
            return null;
        }

        public void Sign(X509Certificate2Collection certificates, Uri timestampUri, byte[] entitlements, IProgress<AsyncStatus> progress = null)
        {
            // Uses the first certificate that holds a private key as the signer and passes the
            // whole collection along; First throws InvalidOperationException when no certificate
            // has a key.
            Sign(new LocalKeyStoreSigner(certificates.Cast<X509Certificate2>().First(c => c.HasPrivateKey), certificates) { TimestampUri = timestampUri }, entitlements);
        }

        public void Sign(AsymmetricSigner signer, byte[] entitlements = null)
        {
            Log.Report("Signing application bundle", new OrderedDictionary<string, object> { { "entitlements", entitlements != null } });

            Log.Report("Generating code resources");

            //regenerating resources
            codeResources = new CodeResources();
            // Rules must be present before ScanResources runs, because it picks a rule for each
            // file to decide inclusion and the optional flag.
            codeResources.AddDefaultRules();
            // ExecutablePath is passed as the path to skip, so the main binary is not listed as a
            // resource.
            codeResources.ScanResources(ContentsPath, ExecutablePath);

            //fixup for infoplist
            var infoFile = codeResources.Files.Find(f => f.SourcePath == InfoPlistPath);
            // Info.plist entries are rehashed from the in-memory plist, because the file on disk
            // is only rewritten by Save and may not yet hold edits such as a new Identifier.
            if (infoFile != null)
            {
                infoFile.Hash = InfoPlist.ToHash("SHA1");
                infoFile.Hash2 = InfoPlist.ToHash("SHA256");
            }
            var infoFile2 = codeResources.Files2.Find(f => f.SourcePath == InfoPlistPath);
            if (infoFile2 != null)
            {
                infoFile2.Hash = InfoPlist.ToHash("SHA1");
                infoFile2.Hash2 = InfoPlist.ToHash("SHA256");
            }

            // Generate serializes the lists into the plist that ToHash and Save read, so it must
            // run before Executables.Sign requests the ResourceDir hash.
            codeResources.Generate();

            DeleteOriginalIfRenamed();

            // Signs with the current Identifier, which falls back to the executable name when no
            // bundle identifier is set.
            Executables.Sign(Identifier, signer, entitlements);
        }
    }
}
