namespace Solid.Common
{
	public enum QueryTokenType
	{
		Null,
		Number,
		Double,
		Boolean,
		String,
		Variable,
		Function,
		ParenStart,
		ParenEnd,
		Operator,
		Comparison,
		Comma
	}	
}
