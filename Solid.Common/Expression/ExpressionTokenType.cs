/*
 * Kinds of expression token, numbered from zero in declaration order.
 */
namespace Solid.Common.Expression
{
	public enum ExpressionTokenType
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
		Comma,
		List,
		Object
	}	
}
