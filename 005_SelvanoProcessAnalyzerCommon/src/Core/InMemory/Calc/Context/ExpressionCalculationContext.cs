/*
 * Calculation context for an expression root: it hands its parent to the base context and reads
 * Root as an Expression, with no property handling of its own.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class ExpressionCalculationContext : BaseContext
	{
		private Expression Expression => (Expression)Root;

		
		public ExpressionCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
		: base(parent)
		{}		
	}
}
