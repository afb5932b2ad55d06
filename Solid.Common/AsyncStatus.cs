/*
 * Builds a status record for progress reporting, keeps all of its data in one ordered string-keyed
 * dictionary, and renders that data as text or JSON. The typed properties Type, Stage, Message and
 * Progress read and write fixed keys in that dictionary, so they sit beside any extra entries a
 * caller adds. The constructors reach the dictionary-only constructor, which records the thread id
 * and calling class; each then sets its typed values and merges the caller's entries. Output goes
 * through FilterDictionary, which hides, masks, drops and recases keys by flag. The result then
 * goes either to Newtonsoft's JObject or to the indented or minified text writer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Solid.Common.Extensions;

namespace Solid.Common
{
	public class AsyncStatus
	{
		/// <summary>
		/// Backing store for every value: the typed properties only read and write keys here, so an
		/// entry placed under "message" or "progress" changes what those properties return.
		/// </summary>
		public OrderedDictionary<string, object> Info;

		public AsyncStatusType Type
		{
			get
			{
				// This key lookup is case-sensitive, unlike Stage and Message, and a missing key
				// reads as Info rather than failing.
				if (Info.Keys.Contains("type")) return Info["type"].ToString().FromDescriptionString<AsyncStatusType>();
				return AsyncStatusType.Info;
			}
			set { Info["type"] = value.ToDescriptionString(); }
		}

		public string Stage
		{
			get
			{
				// The key is matched ignoring case, so "Stage" and "stage" both count; a missing
				// key or a null value yields an empty string.
				return Info.FirstOrDefault(x => string.Equals(x.Key, "stage", StringComparison.OrdinalIgnoreCase)).Value
					?.ToString() ?? String.Empty;
			}
			set { Info["stage"] = value; }
		}

		public string Message
		{
			get
			{
				// Falls back to an "errorMessage" entry when there is no "message" entry or its
				// value is null.
				var v = Info.FirstOrDefault(
					x => string.Equals(x.Key, "message", StringComparison.OrdinalIgnoreCase)).Value ??
				        Info.FirstOrDefault(
					        x => string.Equals(x.Key, "errorMessage", StringComparison.OrdinalIgnoreCase)).Value;

				return v?.ToString() ?? String.Empty;
			}
			set { Info["message"] = value; }
		}

		public double? Progress
		{
			get
			{
				if (Info.Keys.Contains("progress")) return Convert.ToDouble(Info["progress"]);
				return null;
			}
			set { Info["progress"] = value; }
		}

		public AsyncStatus(IDictionary<string, object> Info = null)
		{
			this.Info = new OrderedDictionary<string, object>();

			Type = AsyncStatusType.Info;
			// The managed thread id of the constructing thread; FilterDictionary drops it from
			// output unless the Thread flag is set.
			this.Info["thread"] = Thread.CurrentThread.ManagedThreadId;

			// Frame 3 counts from this constructor, so chained constructors and Report helpers
			// each use up a frame. For example, Report(string) calls AsyncStatus(string), which
			// calls this constructor, leaving the caller of Report at frame 3.
			var frame = new StackTrace().GetFrame(3);
			if (frame != null)
			{
				var currentMethod = frame.GetMethod();
				if (currentMethod != null)
				{
					var cls = currentMethod.ReflectedType.ToString();
					// Cuts a full type name down to its outer class: "Ns.Outer+Inner" becomes
					// "Outer+Inner" after the last dot, then "Outer" before the '+'.
					var i = cls.LastIndexOf('.');
					if (i > 0) cls = cls.Substring(i + 1, cls.Length - (i + 1));
					i = cls.IndexOf('+');
					if (i > 0) cls = cls.Substring(0, i);
					this.Info["class"] = cls;
				}
			}

			// The caller's entries are merged only after type, thread and class are in place.
			this.Info.Merge(Info);
		}

		/// <summary>
		/// Chains with null so the caller's entries are merged once, after Message has been set.
		/// </summary>
		public AsyncStatus(string Message, IDictionary<string, object> Info = null) : this((IDictionary<string, object>) null)
		{
			this.Message = Message;
			this.Info.Merge(Info);
		}

		public AsyncStatus(double Progress, IDictionary<string, object> Info = null) : this((IDictionary<string, object>) null)
		{
			this.Progress = Progress;
			this.Info.Merge(Info);
		}

		/// <summary>
		/// Progress is assigned after the chained constructor's merge, so it replaces any
		/// "progress" entry in Info.
		/// </summary>
		public AsyncStatus(double Progress, string Message, IDictionary<string, object> Info = null) : this(Message, Info)
		{
			this.Progress = Progress;
		}

		/// <summary>
		/// Type is set after Info is merged, so the Type argument replaces any "type" entry in
		/// Info.
		/// </summary>
		public AsyncStatus(AsyncStatusType Type, IDictionary<string, object> Info = null) : this(Info)
		{
			this.Type = Type;
		}

		public AsyncStatus(AsyncStatusType Type, string Message, IDictionary<string, object> Info = null) : this(Message, Info)
		{
			this.Type = Type;
		}

		public AsyncStatus(AsyncStatusType Type, Exception Ex, IDictionary<string, object> Info = null) : this(Info)
		{
			this.Type = Type;
			// Exception details are merged after the caller's entries.
			this.Info.Merge(Ex.ToDictionary());
		}

		public AsyncStatus(Exception Ex, IDictionary<string, object> Info = null) : this(AsyncStatusType.Error, Ex, Info)
		{
		}

		public override int GetHashCode()
		{
			return Info.GetHashCode();
		}

		public override bool Equals(object Obj)
		{
			if (!(Obj is AsyncStatus Other)) return false;
			return Extensions.Dictionary.Equals<string, object>(Info, Other.Info);
		}

		/// <summary>
		/// Returns a new dictionary for display that applies hiding, masking, key skips and
		/// recasing, and recurses into nested dictionaries. TopLevel limits the Thread, Stack and
		/// Class skips to the outermost level. StripBasicParams removes the keys that the text
		/// header already shows.
		/// </summary>
		public static IDictionary<string, object> FilterDictionary(IDictionary<string, object> Info,
			AsyncStatusOutputFlags OutputFlags, bool TopLevel = true, bool StripBasicParams = false)
		{
			IDictionary<string, object> Dict = new Dictionary<string, object>();
			foreach (var kvp in Info)
			{
				// A leading '#' marks a private key; the '#' is trimmed from the output name
				// whether or not PrivateHidden drops the entry.
				bool Hidden = kvp.Key.StartsWith("#");
				var KeyStr = kvp.Key.TrimStart('#');
				var Value = kvp.Value;

				if (Hidden && OutputFlags.HasFlag(AsyncStatusOutputFlags.PrivateHidden)) continue;

				if (OutputFlags.HasFlag(AsyncStatusOutputFlags.PasswordHidden))
				{
					// Only string values are masked: a non-empty string under a key containing
					// password or secret becomes "<detected>", an empty one stays empty, and
					// non-string values pass through unchanged.
					if ((Value is string StrValue))
					{
						if (KeyStr.Contains("password", StringComparison.OrdinalIgnoreCase) ||
						    KeyStr.Contains("secret", StringComparison.OrdinalIgnoreCase))
						{
							Value = string.IsNullOrEmpty(StrValue) ? "" : "<detected>";
						}
					}
				}

				// Check skips
				if (TopLevel)
				{
					if (string.Compare(KeyStr, "Thread", true) == 0 && OutputFlags.IsNotSet(AsyncStatusOutputFlags.Thread)) continue;
					if (string.Compare(KeyStr, "StackTrace", true) == 0 && OutputFlags.IsNotSet(AsyncStatusOutputFlags.Stack)) continue;
					// ErrorType and InnerException are governed by the Stack flag, like
					// StackTrace.
					if (string.Compare(KeyStr, "ErrorType", true) == 0 && OutputFlags.IsNotSet(AsyncStatusOutputFlags.Stack)) continue;
					if (string.Compare(KeyStr, "InnerException", true) == 0 && OutputFlags.IsNotSet(AsyncStatusOutputFlags.Stack)) continue;
					if (string.Compare(KeyStr, "Class", true) == 0 && OutputFlags.IsNotSet(AsyncStatusOutputFlags.Class)) continue;
				}

				if (StripBasicParams)
				{
					if (string.Compare(kvp.Key, "Type", true) == 0 || string.Compare(kvp.Key, "Message", true) == 0 || string.Compare(kvp.Key, "ErrorMessage", true) == 0 || string.Compare(kvp.Key, "Progress", true) == 0 ||
						string.Compare(kvp.Key, "Stage", true) == 0 || string.Compare(kvp.Key, "StageProgress", true) == 0) continue;
				}

				if (Value is IDictionary<string, object>)
				{
					// Nested levels run with TopLevel false and StripBasicParams off, so keys such
					// as Thread or Message inside a nested dictionary are kept.
					Value = FilterDictionary((Value as IDictionary<string, object>), OutputFlags, false);
				}
				else if (Value is IDictionary<string, string>)
				{
					// A string-valued dictionary is first copied to object values so the same
					// recursion applies.
					Value = FilterDictionary((Value as IDictionary<string, string>).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value), OutputFlags, false);
				}

				// Formatting
				if (OutputFlags.IsSet(AsyncStatusOutputFlags.JSON)) KeyStr = KeyStr.ToCamelCase();
				else KeyStr = KeyStr.ToPascalCase();

				// Add throws if two source keys end up with the same name after '#' trimming and
				// recasing.
				Dict.Add(KeyStr, Value);
			}

			return Dict;
		}

		/// <summary>
		/// Renders an already filtered dictionary as text. With Minify, keys are dropped and values
		/// are joined with " - ". Otherwise each entry starts a new line indented four spaces per
		/// Depth, so Depth 1 gives "    Name: value", and nested dictionaries recurse one level
		/// deeper.
		/// </summary>
		private string ToStringInt(AsyncStatusOutputFlags OutputFlags, IDictionary<string, object> Info, int Depth = 0)
		{
			string Tabs = string.Empty;
			for (var x = 0; x < Depth; x++) Tabs += "    ";

			var sb = new StringBuilder();
			if (OutputFlags.IsSet(AsyncStatusOutputFlags.Minify))
			{
				foreach (var kvp in Info)
				{
					if (kvp.Value is IDictionary<string, object>)
					{
						sb.Append(ToStringInt(OutputFlags, (kvp.Value as IDictionary<string, object>), Depth+1));
					}
					else if (!(kvp.Value is string) && kvp.Value is IEnumerable)
					{
						// Enumerables other than strings print plain items comma-separated, while
						// dictionary items recurse instead.
						sb.Append(" - ");
						bool First = true;
						foreach (var Item in kvp.Value as IEnumerable)
						{
							if (Item is IDictionary<string, object>)
							{
								sb.Append(ToStringInt(OutputFlags, Item as IDictionary<string, object>, Depth + 1));
							}
							else
							{
								if (!First) sb.Append(", ");
								sb.Append($"{Item.ToString()}");
							}
							First = false;
						}
					}
					else
					{
						if (kvp.Value == null) sb.Append(" - ");
						else sb.AppendFormat(" - {0}", kvp.Value.ToString());
					}
				}
			}
			else
			{
				foreach (var kvp in Info)
				{
					sb.AppendLine();
					if (kvp.Value is IDictionary<string, object>)
					{
						sb.AppendFormat("{0}{1}:", Tabs, kvp.Key);
						sb.Append(ToStringInt(OutputFlags, (kvp.Value as IDictionary<string, object>), Depth + 1));
					}
					else if (!(kvp.Value is string) && kvp.Value is IEnumerable)
					{
						sb.AppendFormat("{0}{1}:", Tabs, kvp.Key);
						bool First = true;
						foreach (var Item in kvp.Value as IEnumerable)
						{
							if (Item is IDictionary<string, object>)
							{
								// A "--" line comes before every dictionary item after the first,
								// so consecutive items stay apart.
								if (!First)
								{
									sb.AppendLine();
									sb.AppendFormat($"{Tabs}{"    "}--");
								}
								sb.Append(ToStringInt(OutputFlags, Item as IDictionary<string, object>, Depth + 1));
							}
							else
							{
								sb.AppendLine();
								sb.Append($"{Tabs}{"    "}{Item.ToString()}");
							}
							First = false;
						}
					}
					else
					{
						// A null value still prints its key, followed by nothing.
						if (kvp.Value == null) sb.AppendFormat("{0}{1}: ", Tabs, kvp.Key);
						else sb.AppendFormat("{0}{1}: {2}", Tabs, kvp.Key, kvp.Value.ToString());
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// The header takes Type, Stage, Message and Progress from this status, not from the Info
		/// argument; Progress 0.425 prints as (42%) because the cast truncates. Info is then
		/// filtered with StripBasicParams so those values are not printed twice.
		/// </summary>
		public string ToString(AsyncStatusOutputFlags OutputFlags, IDictionary<string, object> Info)
		{
			var sb = new StringBuilder();
			// Appends the enum value's own name, not its description string.
			sb.Append(Type);

			if (!string.IsNullOrEmpty(Stage)) sb.AppendFormat(" - {0}", Stage);
			if (!string.IsNullOrEmpty(Message)) sb.AppendFormat(" - {0}", Message);
			if (Progress != null) sb.AppendFormat(" ({0}%)", (int)(Progress * 100));

			var Dict = FilterDictionary(Info, OutputFlags, true, true);
			if (Dict.Count > 0) sb.Append(ToStringInt(OutputFlags, Dict, 1));

			return sb.ToString();
		}

		public string ToString(AsyncStatusOutputFlags OutputFlags)
		{
			// Filtering runs here for both outputs, and the text path filters a second time inside
			// the two-argument overload.
			var Dict = FilterDictionary(Info, OutputFlags, true, false);
			if (OutputFlags.IsSet(AsyncStatusOutputFlags.JSON))
			{
				var Formatting = Newtonsoft.Json.Formatting.Indented;
				if (OutputFlags.IsSet(AsyncStatusOutputFlags.Minify)) Formatting = Formatting.None;
				// Output is indented JSON unless Minify is set.
				return JObject.FromObject(Dict).ToString(Formatting);
			}
			return ToString(OutputFlags, Dict);
		}
	}
}
