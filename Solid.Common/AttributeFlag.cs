/*
 * Bit flags for file and directory metadata that combine with OR; Reparse reuses SymLink's bit, so
 * the two test identically.
 */
using System;
using System.IO;
using System.Collections.Concurrent;

namespace Solid.Common
{
	/// <summary>
	/// Describes file/directory metadata
	/// </summary>
	[Flags]
	public enum AttributeFlag
	{
		None		= 0,
		ReadOnly	= (1 << 0),
		Hidden		= (1 << 1),
		Executable	= (1 << 2),
		SymLink		= (1 << 3),
		PieceBreak	= (1 << 4),
		Directory	= (1 << 5),
		Reparse		= SymLink,
	}
}
