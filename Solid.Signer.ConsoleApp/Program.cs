/*
 * Signs executables, bundles, disk images and JSON assets from the command line by handing two
 * callbacks to Run. The first callback registers options whose handlers fill the locals declared
 * at the top of Main, then raises Help when required arguments are missing. The second callback
 * reads those same locals: it loads a certificate collection and optional entitlements, then picks
 * one load, sign and save path from the source path. The format checks are tried in a fixed order,
 * and the first match wins.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Solid.ELF;
using Solid.DMG;
using Solid.MachO;
using Solid.PE;
using Solid.Common;
using Solid.Common.Extensions;
using Newtonsoft.Json.Linq;

namespace Solid.Signer.ConsoleApp
{
	class Program : ConsoleProgram
	{		
		static void Main(string[] args)
		{
			var AddDataStore = false;
			var Deep = false;
			var SourcePath = string.Empty;
			var TargetPath = string.Empty;

			var JWKSPath = string.Empty;
			var PKCS12File = string.Empty;
			var PKCS12Password = string.Empty;
			var CertStore = "user";
			var CertIdentity = string.Empty;
			var TimestampUrl = string.Empty;
			var EntitlementsPath = string.Empty;
			Uri TimestampUri = null;

			// Setting Help does not stop this callback; only the missing-path case returns early,
			// so the later checks may set Help again.
			Run(StartInfo =>
			{
				var options = new Mono.Options.OptionSet();

				options.Add("source=", "path to source file (.exe, .app, .dll, .dylib, .json, .dmg)", v =>
				{
					SourcePath = v;
				});

				options.Add("target=", "path to target output file", v =>
				{
					TargetPath = v;
				});

				options.Add("pkcs12=", "path to the pkcs #12 file (.pfx)", v =>
				{
					PKCS12File = v;
				});

				options.Add("password=", "password for the pkcs #12 file", v =>
				{
					PKCS12Password = v;
				});

				options.Add("store=", "name of certificate store", v =>
				{
					CertStore = v;
				});

				options.Add("identity=", "name of certificate identity (subject or thumbprint)", v =>
				{
					CertIdentity = v;
				});

				options.Add("timestamp=", "url to the timestamp server" +
					"\nhttp://timestamp.digicert.com" +
					"\nhttp://timestamp.apple.com/ts01", v =>
				{
					TimestampUrl = v;
				});

				options.Add("jwks=", "path to the jwks file (.jwks.json)", v =>
				{
					JWKSPath = v;
				});

				options.Add("entitlements=", "macho entitlements", v =>
				{
					EntitlementsPath = v;
				});

				options.Add("datastore", "add data store", v =>
				{
					AddDataStore = v != null;
				});

				options.Add("datastoresize=", "set data store size", v =>
				{
					// DataStore.DefaultSize is static, so this value also feeds the progress
					// report and the ELF data store section further down.
					DataStore.DefaultSize = (int)v.ToByteSize();
				});

				options.Add("deep", "sign nested app bundles and frameworks", v =>
				{
					Deep = v != null;
				});

				AddOptionSet(options);

				if (!string.IsNullOrEmpty(TimestampUrl))
				{
					// A malformed URL makes the Uri constructor throw here, before any signing
					// starts.
					TimestampUri = new Uri(TimestampUrl);
				}

				if (string.IsNullOrEmpty(SourcePath) ||
					string.IsNullOrEmpty(TargetPath))
				{
					Help = true;
					return;
				}

				// The ELF path only appends a data store section and never signs, so only the
				// other formats need a certificate source. JSON signing also needs a timestamp
				// URL.
				if(!Elf.IsValidExtension(SourcePath))
				{
					if (string.IsNullOrEmpty(PKCS12File) &&
						string.IsNullOrEmpty(CertIdentity))
					{
						Help = true;
					}

					if(SourcePath.EndsWith(".json", StringComparison.CurrentCultureIgnoreCase) && TimestampUri == null)
					{
						Help = true;
					}
				}
			},
			StopInfo =>
			{
				Progress.Report("Signing", new OrderedDictionary<string, object>
				{
					{ "sourcePath",     SourcePath },
					{ "targetPath",     TargetPath },
					{ "pkcs12Path",     PKCS12File },
					{ "certStore",      CertStore },
					{ "certIdentity",   CertIdentity },
					{ "timestampUrl",   TimestampUrl },
					{ "datastore",		AddDataStore },
					{ "datastoreSize",	DataStore.DefaultSize },
					{ "deep",			Deep }
				});

				// This stays null when neither a PKCS #12 file nor an identity is given, which
				// validation allows only for ELF sources.
				var CertCollection = default(System.Security.Cryptography.X509Certificates.X509Certificate2Collection);
				
				if (!string.IsNullOrEmpty(PKCS12File))
				{
					CertCollection = PKCS12.Load(PKCS12File, PKCS12Password, Progress);

					if(CertCollection == null)
					{
						throw new FileLoadException("Unable to load pkcs #12 file", PKCS12File);
					}
				}

				// If both a file and an identity are supplied, the store lookup replaces the
				// collection loaded from the file.
				if(!string.IsNullOrEmpty(CertIdentity))
				{
					CertCollection = PKCS12.LoadFromStore(CertStore, CertIdentity, Progress);

					if (CertCollection == null)
					{
						throw new FileLoadException("Unable to load cert from store", CertStore);
					}
				}

				var Entitlements = default(byte[]);
				if(!string.IsNullOrEmpty(EntitlementsPath))
				{
					Entitlements = File.ReadAllBytes(EntitlementsPath);
				}
				
				// Bundles are checked first, so a bundle path never reaches the extension or
				// content checks below.
				if(AppBundle.IsValidExtension(SourcePath))
				{
					var Bundle = new AppBundle();

					// In deep mode the whole bundle is copied first and every nested item is
					// signed in place at the target. The outer bundle is then loaded from that
					// copy and signed after its nested contents.
					if (Deep)
					{
						AppBundle.Copy(SourcePath, TargetPath);

						Bundle.Load(TargetPath, Progress);

						foreach (var Resource in Bundle.GetNestedResources())
						{
							var SourceResourcePath = Path.Join(SourcePath, Resource);
							var TargetResourcePath = Path.Join(TargetPath, Resource);

							if (MachO.MachO.IsValidExtension(Resource))
							{
								// The title comes from the source path, while the loaded and
								// rewritten file is the copy under the target.
								var Title = Universal.GetTitleFromPath(SourceResourcePath);
								var Signed = new Universal();

								Signed.Load(TargetResourcePath, Progress);
								Signed.Sign(null, Title, CertCollection, TimestampUri, Entitlements, Progress);
								Signed.Save(TargetResourcePath, Progress);
							}
							else
							{
								var AppBundle = new AppBundle();

								AppBundle.Load(TargetResourcePath, Progress);
								AppBundle.Sign(CertCollection, TimestampUri, Entitlements, Progress);
								AppBundle.Save(TargetResourcePath, Progress);
							}
						}
					}
					else
					{
						// Without deep mode, nested items are left as they are, and only the outer
						// bundle is signed and written to the target.
						Bundle.Load(SourcePath, Progress);
					}

					Bundle.Sign(CertCollection, TimestampUri, Entitlements, Progress);
					Bundle.Save(TargetPath, Progress);
				}

				else if (SourcePath.EndsWith(".json", StringComparison.CurrentCultureIgnoreCase))
				{
					JToken JToken = JToken.Parse(File.ReadAllText(SourcePath));

					// JToken.Parse throws on malformed JSON, so this check only catches a parse
					// that yields no token.
					if(JToken == null)
					{
						throw new FileLoadException("Unable to load json file", SourcePath);
					}

					var JWKS = default(JObject);
					// With no JWKS path, null is passed to Sign.
					if (!string.IsNullOrEmpty(JWKSPath)) { JWKS = JObject.Parse(File.ReadAllText(JWKSPath)); }

					var AssetData = JToken.Sign(CertCollection, JWKS);

					File.WriteAllBytes(TargetPath, AssetData);
				}
				
				else if (UniversalDisk.IsValidExtension(SourcePath))
				{
					// Unlike the Mach-O title, the disk identifier is derived from the target
					// path.
					var Ident = UniversalDisk.GetIdentStringFromPath(TargetPath);
					var Disk = new UniversalDisk();

					Disk.Load(SourcePath, false, Progress);
					Disk.Sign(Ident, CertCollection, TimestampUri, AddDataStore, Progress);
					Disk.Save(TargetPath, Progress);
				}
				
				else if (PortableExecutable.IsValidExtension(SourcePath) || PortableExecutable.IsValid(SourcePath))
				{
					var PE = new PortableExecutable();

					PE.Load(SourcePath, Progress);
					PE.Sign(CertCollection, TimestampUri, AddDataStore, Progress);
					// Compile runs after Sign and before Save, so the signed image is what gets
					// written.
					PE.Compile(Progress);
					PE.Print();
					PE.Save(TargetPath, Progress);
				}
				
				else if (MachO.MachO.IsValid(SourcePath))
				{
					var Title = Universal.GetTitleFromPath(SourcePath);
					var MachO = new Universal();

					MachO.Load(SourcePath, Progress);
					MachO.Sign(null, Title, CertCollection, TimestampUri, Entitlements, Progress);
					MachO.Save(TargetPath, Progress);
				}
				
				else if (Elf.IsValidExtension(SourcePath))
				{
					var Elf = new Elf();

					Elf.Load(SourcePath, Progress);

					// The section carries no payload and uses format version V3 at the configured
					// default size.
					if (AddDataStore)
					{
						Elf.AddSection(".datastore", DataStore.GetBytes(DataStore.DefaultSize,
								null, DataStore.Version.V3));
					}

					Elf.Save(TargetPath, Progress);
				}
				
				else
				{
					// This is reached when no format check matched the source path.
					throw new ArgumentException("Unsupported or unknown file format");
				}

				return 0;
			}, new string[] { "execute:signer-console" });
		}
	}
}
