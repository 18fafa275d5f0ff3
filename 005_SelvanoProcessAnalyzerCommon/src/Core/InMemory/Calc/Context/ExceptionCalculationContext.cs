/*
 * Provides the exception context type. All of its function-library registration comes from the
 * Selvano.Utils ExceptionCalculationContext, and it adds no members of its own beyond the
 * constructor.
 */
using static Selvano.ProcessAnalyzer.Common.Analysis.EventLog;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class ExceptionCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary()
		{
			Selvano.Utils.Calc.Context.ExceptionCalculationContext.RegisterToFunctionLibrary();
		}

		public ExceptionCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
		{
		}
	}
}
