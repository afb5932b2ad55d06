/*
 * Bit flags choosing log output options; each member is a distinct single bit, so options combine
 * with OR, and no member is zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections;

namespace Solid.Common.Logging
{
	[Flags]
	public enum LogOutputFlags
	{
		JSON			= (1 << 0),
		Stack			= (1 << 1),
		Thread			= (1 << 2),
		Class			= (1 << 3),
		Debug			= (1 << 4),
		Minify			= (1 << 5),
		PrivateHidden	= (1 << 6),
		PasswordHidden	= (1 << 7),
	}
}
