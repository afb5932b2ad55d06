/*
 * Function flags in which None and Basic both mean no bits set.
 */
using System;
using System.IO;
using YamlDotNet.Serialization;

namespace Solid.Common.Expression
{
	[Flags]
	public enum ExpressionFunctionFlags
	{
		None = 0,
		Basic = 0,
		Directory = (1 << 0)
	}	
}
