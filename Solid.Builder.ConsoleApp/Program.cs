/*
 * Console entry point for a skin build: it reads platform, skin, output and optional product
 * metadata options, checks them, gathers version-resource fields, resolves the host file for the
 * chosen platform and calls Host.Build. Both lambdas passed to Run capture the locals declared in
 * Main, so values stored by option handlers in the first are what the second reads. The first
 * lambda registers options and sets Help when a required one is empty. The second validates names,
 * builds the paths and returns the exit code.
 */
using Microsoft.Win32;

using Solid.Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Solid.Builder.ConsoleApp
{
    class Program : ConsoleProgram
    {
        static void Main(string[] args)
        {
            // Holds the name/value fields handed to Host.Build. FileVersion is always added; every
            // other key is added only when its option is non-empty.
            var
            VersionInfo = new Dictionary<string, string>();

            // Starts as the raw platform value, a bare name or a directory, and is rewritten in
            // place into the full path of the platform's host.
            var
            BasePath = string.Empty;
            var
            SourcePath = string.Empty;
            var
            TargetPath = string.Empty;

            var
            CompanyName = string.Empty;
            var
            ProductName = string.Empty;
            var
            Version = string.Empty;
            var
            Copyright = string.Empty;
            var
            CommandLine = string.Empty;
            // Inside Main this local hides System.Environment, so the name refers to the option
            // value.
            var
            Environment = string.Empty;

            Run
            (
                StartInfo =>
                {
                    var
                    OptionSet = new Mono.Options.OptionSet();

                    // In Mono.Options a trailing "=" makes the option take a value, which the
                    // handler stores in the captured local.
                    OptionSet.Add("platform=", "target platform for build (win32/mac/lin64)",
                        v => BasePath = v
                    );
                    OptionSet.Add("skin=", "directory of raw skin files",
                        v => SourcePath = v
                    );
                    OptionSet.Add("output=", "filename where generated result is saved",
                        v => TargetPath = v
                    );

                    OptionSet.Add("version=", "product version [optional]",
                        v => Version = v
                    );
                    OptionSet.Add("companyName=", "company name [optional]",
                        v => CompanyName = v
                    );
                    OptionSet.Add("copyright=", "copyright information [optional]",
                        v => Copyright = v
                    );

                    OptionSet.Add("productName=", "product name [optional]",
                        v => ProductName = v
                    );

                    OptionSet.Add("commandLine=", "preset command line arguments [optional]",
                        v => CommandLine = v
                    );

                    OptionSet.Add("environment=", "build environment [optional]",
                        v => Environment = v
                    );

                    AddOptionSet(OptionSet);

                    //Validate info
                    if (string.IsNullOrEmpty(BasePath) || string.IsNullOrEmpty(SourcePath) || string.IsNullOrEmpty(TargetPath))
                        Help = true; //some parameters are not filled
                }
            ,
                StopInfo =>
                {
                    //Validate what we can now
                    if (ProductName.IndexOfAny("*%?|$\\/:".ToCharArray()) >= 0)
                        throw new FormatException("Product name contains invalid characters");

                    // Both name checks run before any VersionInfo entry is added, so a rejected
                    // name throws with the dictionary still empty.
                    if (CompanyName.IndexOfAny("*%?|$\\/:".ToCharArray()) >= 0)
                        throw new FormatException("Company name contains invalid characters");

                    //Define version info results
                    VersionInfo.Add("FileVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    if (!string.IsNullOrEmpty(ProductName))
                    {
                        // The product name fills both FileDescription and ProductName.
                        VersionInfo.Add("FileDescription", ProductName);
                        VersionInfo.Add("ProductName", ProductName);
                    }
                    if (!string.IsNullOrEmpty(Version))
                        VersionInfo.Add("ProductVersion", Version);
                    if (!string.IsNullOrEmpty(CompanyName))
                        VersionInfo.Add("CompanyName", CompanyName);
                    if (!string.IsNullOrEmpty(Copyright))
                        VersionInfo.Add("LegalCopyright", Copyright);
                    if (!string.IsNullOrEmpty(CommandLine))
                        VersionInfo.Add("CommandLine", CommandLine);
                    if (!string.IsNullOrEmpty(Environment))
                        VersionInfo.Add("Environment", Environment);

                    //Determine path to entrance
                    if (BasePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                        BasePath = BasePath.Substring(0, BasePath.Length - 1);

                    // The trailing separator is trimmed first so that "win32/" is not read as a
                    // directory. Example: "win32" has no directory part, so it becomes the bin
                    // folder next to this executable plus "win32", and the suffix checks below
                    // then append host.exe. A path ending in none of the known suffixes is left
                    // unchanged.
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(BasePath))) //no directory given, entry file name probably
                        BasePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "bin", BasePath);

                    //Sets path to host for the target platform
                    if (BasePath.EndsWith("win32"))
                        BasePath = Path.Combine(BasePath, "host.exe");
                    else if (BasePath.EndsWith("mac") || BasePath.EndsWith("mac64"))
                        BasePath = Path.Combine(BasePath, "host.app");
                    else if (BasePath.EndsWith("lin64"))
                        BasePath = Path.Combine(BasePath, "host");

                    // Reports the resolved paths and version fields before the build starts.
                    Progress.Report("Building", new OrderedDictionary<string, object>
                    {
                        { "basePath", BasePath },
                        { "skinPath", SourcePath },
                        { "outputPath", TargetPath },
                        { "versionInfo", VersionInfo }
                    });

                    // A true result from Host.Build becomes exit code 0 and false becomes 1.
                    if (Host.Build(BasePath, SourcePath, TargetPath, VersionInfo, null, null, null, false, Progress))
                        return 0;
                    else
                        return 1;
                }
            ,
                "execute:builder-console");
        }
    }
}
