/*
 * Command-line tool that loads keys from a source file or directory into a JWKS set and writes a
 * .jwks.json target. The first callback passed to Run declares the options and sets Help when
 * input is missing; the second does the work and returns the exit code.
 */
using System;

using System.IO;
using Solid.Common;

namespace Solid.JWKS.ConsoleApp
{
	class Program : ConsoleProgram
	{
		static void Main()
		{
			string? sourcePath = string.Empty;
			string? targetPath = string.Empty;
			string? delete = string.Empty;
			bool add = false;
			int exitCode = 0;

			Run(
				(startInfo) =>
				{
					var options = new Mono.Options.OptionSet();
					options.Add("source=", "path to source file or dir containing (.cer,.pem,.der)", v => sourcePath = v);
					options.Add("target=", "path to target output .jwks.json file", v => targetPath = v);
					options.Add("add", "add keys to existing target jwks", v => add = v != null);
					options.Add("delete=", "kid/x5t/x5t#S256 to delete", v => delete = v);

					AddOptionSet(options);
					AddDefaultOptionSets();

					// Help is requested when no source is given or the target name lacks the
					// .jwks.json suffix, compared case-insensitively.
					if (string.IsNullOrEmpty(sourcePath) || !targetPath.EndsWith(".jwks.json", StringComparison.InvariantCultureIgnoreCase))
					{
						Help = true;
					}
				},
				(stopInfo) =>
				{
					var source = Jwks.OpenSet(sourcePath);

					// Add takes precedence, so a delete value given together with add is ignored.
					if (add)
					{
						var targetInfo = new FileInfo(targetPath);

						if (!targetInfo.Exists)
						{
							throw new FileNotFoundException("Cannot add keys to target", targetPath);
						}

						var target = Jwks.CombineSet(Jwks.OpenSet(targetPath), source);
						File.WriteAllText(targetInfo.FullName, target.ToString());
					}
					else if (!string.IsNullOrEmpty(delete))
					{
						// The key is removed from the freshly loaded source set, not from the
						// existing target, and the result replaces the target.
						var target = Jwks.RemoveFromSet(source, delete);
						File.WriteAllText(targetPath, target.ToString());
					}
					else
					{
						File.WriteAllText(targetPath, source.ToString());
					}

					return exitCode;
				});
		}
	}
}
