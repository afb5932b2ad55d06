using System;
using System.IO;
using YamlDotNet.Serialization;

namespace Solid.Common
{
	[Flags]
	public enum QueryFunctionFlags
	{
		Basic = 0,
		Directory = (1 << 0)
	}	
}
