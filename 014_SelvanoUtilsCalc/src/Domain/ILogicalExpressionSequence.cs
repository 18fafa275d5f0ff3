/*
 * Exposes the child logical expressions held by an expression.
 */
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain
{
	public interface ILogicalExpressionSequence
	{
		IList<LogicalExpression> ChildExpressions { get; }
	}
}
