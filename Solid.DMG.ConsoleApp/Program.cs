/*
 * Parses command-line options into local variables and then does one of three things with the
 * source path. If a PKCS #12 file is given, it signs an existing disk image. If the source is a
 * directory, it builds a new image whose root holds a generated .DS_Store describing the Finder
 * window. If the source is any other file, it extracts the image either to a raw .hfs file or into
 * a folder. The first lambda passed to ConsoleProgram.Run registers the options, and the second
 * does the work. Both capture the same locals, which is how parsed values reach the processing
 * code.
 */
using Mono.Options;
using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.DMG.ConsoleApp;


class Program : Common.ConsoleProgram
{
    /// <summary>
    /// get argumentos and process disk image
    /// </summary>
    /// <param name="args"></param>
    static void Main(string[] args)
    {
        // Option handlers write these locals and the second lambda reads them. A null FinderRect
        // means neither the window view nor the Finder height is written to the store.
        string SourcePath = string.Empty;
        string TargetPath = string.Empty;
        string VolumeName = string.Empty;
        string PKCS12File = string.Empty;
        string PKCS12Password = string.Empty;
        string TimestampUrl = string.Empty;
        bool UseDataStore = false;
        bool SaveHfsVolume = false;
        bool ApplicationAlias = false;
        ushort SidebarWidth = 240;
        ushort IconFontSize = 12;
        string BackgroundImage = string.Empty;
        List<FinderIconPosition> IconPositions = new List<FinderIconPosition>();
        FinderIconViewOptions IconViewOptions = new FinderIconViewOptions();
        FinderIconView IconView = FinderIconView.Icons;
        FinderWindowRect? FinderRect = null;
        Common.ConsoleProgram.Run(StartInfo =>
        {
            // Options ending in "=" take a value. For flags without it (savehfs, datastore,
            // appalias), v is non-null only when the flag is present, so "v != null" turns them
            // on. Each iconpos occurrence appends one more position. The Convert.ToUInt16 options
            // throw on non-numeric input or on values above 65535.
            OptionSet options = new OptionSet
            {
                { "source=", "path to dmg file or directory", v => SourcePath = v },
                { "target=", "target dmg file or directory", v => TargetPath = v },
                { "volume=", "name of the volume to use", v => VolumeName = v },
                { "savehfs", "save hfs file to disk", v => SaveHfsVolume = v != null },
                { "datastore", "use datastore", v => UseDataStore = v != null },
                { "datastoresize=", "set data store size", v => Common.DataStore.DefaultSize = (int)v.ToByteSize() },

                //signing
                { "pkcs12=", "path to the pkcs #12 file (.pfx)", v => PKCS12File = v },
                { "password=", "password for the pkcs #12 file", v => PKCS12Password = v },
                { "timestamp=", "url to the timestamp server (http://timestamp.apple.com/ts01)", v => TimestampUrl = v },

                //finder configuration
                { "iconsize=", "icon size", v => IconViewOptions.Size = Convert.ToUInt16(v) },
                { "iconfontsize=", "icon font size", v => IconFontSize = Convert.ToUInt16(v) },
                { "iconview=", "icon view (icons, columns, list, coverflow)", v => IconView = ConvertFinderIconView.Parse(v) },
                { "iconpos=", "icon center position (h,v,path)", v => IconPositions.Add(FinderIconPosition.Parse(v)) },
                { "iconlabelpos=", "icon label position (rght or botm)", v => IconViewOptions.LabelPosition = v.FromDescriptionString<FinderIconLabelPosition>() },
                { "appalias", "Applications folder alias", v => ApplicationAlias = v != null },
                { "arrangeby=", "arrange icons by (none or grid)", v => IconViewOptions.KeepArrangedBy = v.FromDescriptionString<FinderKeepArrangedBy>() },
                { "windowrect=", "finder window rect (x,y,w,h)", v => FinderRect = FinderWindowRect.Parse(v) },
                { "sidebarwidth=", "sidebar width", v => SidebarWidth = Convert.ToUInt16(v) },
                { "backgroundimage=", "background image", v => BackgroundImage = v }
            };
            AddOptionSet(options);

            // Without a source there is nothing to process, so help is requested instead.
            if (string.IsNullOrEmpty(SourcePath))
            {
                Help = true;
            }

        },

        StopInfo =>
        {
            // A path that is neither an existing file nor an existing directory ends the run here,
            // before anything is written.
            if (!File.Exists(SourcePath) && !Directory.Exists(SourcePath))
            {
                throw new FileNotFoundException("File not found", SourcePath);
            }

            // FileInfo is also built for directories; its Attributes choose between the create and
            // extract branches below.
            FileInfo fi = new FileInfo(SourcePath);

            // Signing is tested first, so whenever a pkcs12 file is given it takes precedence over
            // the create and extract branches.
            if (!string.IsNullOrEmpty(PKCS12File))
            {
                // sign existing dmg (archive)
                var identities = PKCS12.Load(PKCS12File, PKCS12Password, Progress);

                // A null result from PKCS12.Load is treated as failure to read the identities.
                if (identities == null)
                {
                    throw new FileLoadException("Unable to load pkcs #12 file", PKCS12File);
                }

                // An empty timestamp option passes null to Sign; a string that is not a valid
                // absolute URI throws UriFormatException here.
                Uri? timestampUrl = string.IsNullOrEmpty(TimestampUrl) ? null : new Uri(TimestampUrl);

                // Without a target, the signed image is saved back over the source path.
                if (string.IsNullOrEmpty(TargetPath))
                {
                    TargetPath = SourcePath;
                }

                // For example, "/out/App.dmg" yields "App", which Sign receives as the name.
                string TargetName = Path.GetFileNameWithoutExtension(TargetPath);

                UniversalDisk archive = new UniversalDisk();
                // Passes false for the flag that the .hfs extraction path sets to true.
                archive.Load(SourcePath, false, Progress);
                archive.Sign(TargetName, identities, timestampUrl, UseDataStore, Progress);
                archive.Save(TargetPath, Progress);
            }
            else if ((fi.Attributes & FileAttributes.Directory) != 0)
            {
                // process Folder, create image from folder
                if (string.IsNullOrEmpty(TargetPath))
                {
                    // For example, a folder "/build/MyApp" gets the default target
                    // "/build/MyApp.dmg".
                    TargetPath = fi.FullName + ".dmg";
                }

                Progress.Report("Creating image", new Dictionary<string, object?>
                {
                    { "sourcePath", SourcePath },
                    { "targetPath", TargetPath },
                    { "volume", VolumeName }
                });


                // This finder view (DS_Store) replicates the ".write_DS_Store_style2" in "dmgbuild"
                DSStore dsStore = new DSStore();

                Progress.Report("Building desktop services store", new Dictionary<string, object?>
                {
                    {"iconSize", IconViewOptions.Size },
                    {"iconFontSize", IconFontSize },
                    {"iconLabelPos", IconViewOptions.LabelPosition.ToDescriptionString() },
                    {"keepArrangeBy", IconViewOptions.KeepArrangedBy.ToDescriptionString() },
                    {"sidebarWidth", SidebarWidth }
                });

                if (FinderRect != null)
                {
                    Progress.Report("Setting finder window view", new Dictionary<string, object?>
                    {
                        {"finderRect", FinderRect.ToString() },
                        {"iconView", IconView.ToDescriptionString() }
                    });

                    dsStore.SetFinderWindowView(".", FinderRect, IconView);
                }

                dsStore.SidebarWidth = SidebarWidth;

                if (FinderRect != null)
                {
                    // Height is Bottom minus Top, so Top 100 and Bottom 500 give 400. If Bottom is
                    // below Top, the difference is negative and Convert.ToUInt16 throws
                    // OverflowException.
                    dsStore.FinderHeight = Convert.ToUInt16(FinderRect.Bottom - FinderRect.Top);
                }

                dsStore.IconViewOptions = IconViewOptions;

                // The font size defaults to 12; passing 0 skips the assignment and leaves the
                // store's own value.
                if (IconFontSize > 0)
                {
                    dsStore.IconFontSize = IconFontSize;
                }

                if (!string.IsNullOrEmpty(BackgroundImage))
                {
                    // The image path is resolved relative to the source folder, so the file must
                    // sit inside the tree being packed.
                    string BackgroundPath = Path.Combine(SourcePath, BackgroundImage);

                    if (!File.Exists(BackgroundPath))
                    {
                        throw new FileNotFoundException("Cannot find background image", BackgroundPath);
                    }

                    // The extension test ignores case but accepts only these three spellings, so
                    // ".jpeg" or ".tif" are rejected.
                    if (!BackgroundImage.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        && !BackgroundImage.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        && !BackgroundImage.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FileLoadException("Unsupported image type for background", BackgroundPath);
                    }

                    // Convert _.* into .*
                    if (BackgroundImage.StartsWith("_"))
                    {
                        // For example, "_bg.png" becomes ".bg.png". The store then refers to the
                        // dotted name, while the existence check above used the underscore name in
                        // the source folder.
                        BackgroundImage = "." + BackgroundImage[1..];
                    }

                    // Backslashes become forward slashes, and "/_" segments become "/.". For
                    // example, "images\_bg.png" becomes "images/.bg.png".
                    BackgroundImage = BackgroundImage.Replace(@"\", "/").Replace(@"/_", "/.");

                    // When no volume name was given, "Untitled" is passed as the volume name for
                    // the background entry.
                    dsStore.SetBackgroundImage(".", string.IsNullOrEmpty(VolumeName) ? "Untitled" : VolumeName, BackgroundImage);

                    Progress.Report("Setting finder window background", new Dictionary<string, object?>
                    {
                        {"backgroundImage", BackgroundImage }
                    });
                }


                // set the icon positions

                DirectoryInfo directoryInfo = new DirectoryInfo(SourcePath);
                // Only .app directories directly under the source folder are found; subfolders are
                // not searched.
                DirectoryInfo[] apps = directoryInfo.GetDirectories("*.app");

                foreach (FinderIconPosition iconPosition in IconPositions)
                {
                    // A position given without a path falls back to the first .app found. When
                    // several exist, whichever GetDirectories returns first is used.
                    if (string.IsNullOrEmpty(iconPosition.Path) && apps.Length > 0)
                    {
                        // use the application path first
                        iconPosition.Path = apps[0].Name;
                    }

                    if (string.IsNullOrEmpty(iconPosition.Path))
                    {
                        // Reached when a position has no path and the source folder holds no .app
                        // directory.
                        throw new FileNotFoundException("No path specified for icon position", iconPosition.Path);
                    }

                    Progress.Report("Setting icon position", new Dictionary<string, object?>
                    {
                        {"horizontalCenter", iconPosition.HorizontalCenter },
                        {"verticalCenter", iconPosition.VerticalCenter },
                        {"path", iconPosition.Path }
                    });

                    dsStore.SetIconPosition(iconPosition);
                }

                // build image
                UniversalDisk image = new UniversalDisk();

                if (!string.IsNullOrEmpty(VolumeName))
                {
                    // The volume name is only set when the volume option was given.
                    image.Volume.Name = VolumeName;
                }

                Progress.Report("Scanning source file system");

                // The Finder settings are serialized to memory and added to the catalog as the
                // root .DS_Store before the source tree is added.
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    dsStore.Write(bw);

                    image.Volume.Catalog.AddWithData(".DS_Store", ms.ToArray());
                }

                if (ApplicationAlias)
                {
                    // Adds an entry named "Applications" at the volume root that aliases
                    // "/Applications".
                    image.Volume.Catalog.AddAlias("Applications", "/Applications");
                }

                image.Volume.Catalog.Add(SourcePath, null, Progress);

                // Update runs after every entry has been added and before the image is saved.
                image.Volume.Catalog.Update();

                // SaveHfsVolume comes from the savehfs flag, which asks for the HFS file to be
                // saved to disk as well.
                image.SaveNew(TargetPath, SaveHfsVolume, Progress);
            }
            else if ((fi.Attributes & FileAttributes.Directory) == 0)
            {
                // extract volume from image (or archive), if specified source name is directory extract all volumes into target directory

                if (string.IsNullOrEmpty(TargetPath))
                {
                    // For example, "/x/App.dmg" gives the target folder "/x/App".
                    TargetPath = fi.FullName.Replace(".dmg", "");
                }


                Progress.Report("Extracting image", new Dictionary<string, object?>
                {
                    { "sourcePath", SourcePath },
                    { "targetPath", TargetPath }
                });

                // Folder extraction loads with this false, whereas the .hfs branch below passes
                // true.
                bool RawPartitionOnly = false;

                // The extension test is case-sensitive, so a target ending in ".HFS" takes the
                // folder-extraction path instead.
                if (Path.GetExtension(TargetPath) == ".hfs")
                {
                    // copy hfs image
                    UniversalDisk volume = new UniversalDisk();
                    volume.Load(SourcePath, true, Progress);
                    volume.SaveImage(TargetPath, Progress);
                }
                else
                {
                    // extract volume from image to folder
                    UniversalDisk volume = new UniversalDisk();
                    volume.Load(SourcePath, RawPartitionOnly, Progress);
                    volume.Volume.SaveAll(TargetPath, Progress);
                }
            }

            // Reaching this point means the chosen branch finished; the error cases above leave
            // through exceptions instead of a return code.
            return 0;
        },
        new string[] { "execute:dmg-console" });
    }
}
