/*
 * Categories of log message, stored as uint and numbered from zero; each member carries a
 * Description attribute with an upper-case label that code reading DescriptionAttribute can print
 * instead of the member name.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using Solid.Common;
using Solid.Common.Extensions;

namespace Solid.Common.Logging
{
    public enum LogMessageType : uint
    {
		[Description("INFO")]						Info = 0,
		[Description("DEBUG")]						Debug,
		[Description("ERROR")]						Error,
		[Description("EVENTHOOK")]					EventHook,
		[Description("WARNING")]					Warning,
		[Description("AUTHENTICATION")]				Authentication,
		
		[Description("ENVIRONMENT")]				Environment,
		
		[Description("START")]						Start,
		[Description("STOP")]						Stop,
		[Description("INPUT")]						Input,
		[Description("PROGRESS")]					Progress,
		/// <summary>
		/// Information is a separate value from Info, with its own label.
		/// </summary>
		[Description("INFORMATION")]				Information,
		[Description("VERBOSE")]					Verbose,
		[Description("GENERAL")]					General,
		[Description("BUSY")]						Busy,
    }
}
