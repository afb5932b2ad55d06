/*
 * Lazily parses a JSON file into a cached static object and looks up values three levels deep:
 * Section, then Host, then Key.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;

namespace Solid.Common
{
	public class AccountConfig
	{
		/// <summary>
		/// Null until the first read of ConfigJson; after that, changes to FileName or to the file
		/// are not picked up.
		/// </summary>
		protected static JObject _ConfigJson = null;
		public static string FileName { get; set; }

		public static JObject ConfigJson
		{
			get
			{
				if (_ConfigJson == null)
				{
					string strPath = FileName;
					if (!Path.IsPathRooted(FileName))
					{
						// Relative names are resolved against a Uri built from the application's
						// configuration file path.
						strPath = new Uri(new Uri(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Parent(), FileName).LocalPath;
					}

					_ConfigJson = JObject.Parse(new StreamReader(File.OpenRead(strPath)).ReadToEnd().Trim());
				}
				return _ConfigJson;
			}
		}

		public static bool TryGetValue(string Section, string Host, string Key, out JToken Token)
		{
			JObject jSection;
			JObject jAccount;

			Token = null;

			if (!ConfigJson.TryGetTypedValue(Section, out jSection))
				return false;

			if (!jSection.TryGetTypedValue(Host, out jAccount))
				return false;

			return jAccount.TryGetValue(Key, out Token);
		}

		public static String GetString(string Section, string Host, string Key)
		{
			JToken Token;
			if (!TryGetValue(Section, Host, Key, out Token))
				return null;

			if (Token == null)
				return String.Empty;

			if (Token.Type == JTokenType.Array)
			{
				// Array elements are joined with no separator, so ["ab","cd"] yields "abcd".
				string strValue = "";
				foreach (JToken jToken in Token)
				{
					strValue += jToken.ToString();
				}
				return strValue;
			}

			return Token.ToString();
		}

	}
}
