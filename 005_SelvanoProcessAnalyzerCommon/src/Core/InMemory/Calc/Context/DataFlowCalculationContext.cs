/*
 * Exposes a DataFlow to expressions by reusing the library-level registration and adding a Persist
 * function. Persist reads the data flow from the context's Root and hands it, together with the
 * evaluated table name, to the core DataTableManager. The clone function for IMutableConstant
 * comes from the library type.
 */
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class DataFlowCalculationContext : BaseContext, IMutableConstant
	{
		public static void RegisterToFunctionLibrary()
		{
			// The library registration runs first, so the base data-flow members are registered
			// before Persist is added.
			Selvano.Utils.Calc.Context.DataFlowCalculationContext.RegisterToFunctionLibrary();
			FunctionLibrary.Instance.RegisterFunctions<DataFlowCalculationContext>(
			[
				Function("Persist",
					[new FunctionDefinition.ParameterDefinition("dataTableName", true), new FunctionDefinition.ParameterDefinition("parameters", false)],
					(c, args) =>
					{
						BaseContext context = ToBaseContext(c);
						Selvano.Utils.DataFlow dataFlow = GetDataFlow(context);
						// The table name is evaluated and turned into text with the invariant
						// culture, so the result does not depend on the current locale.
						string dataTable = Convert.ToString(
							context.EvaluateChildExpression(args.Parameters[0]),
							System.Globalization.CultureInfo.InvariantCulture);
						// The optional second argument is passed on as an unevaluated expression,
						// or as null when it is omitted.
						return context.Core.DataTableManager.Persist(context, dataTable, dataFlow, args.Parameters.Length > 1 ? args.Parameters[1] : null);
					},
					PreProcessTypes.None,
					FunctionDefinition.FlagsType.ProperParentRequired | FunctionDefinition.FlagsType.ProjectReadRequired)
			]);
		}

		public DataFlowCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
		{
		}

		public static Func<object, object> GetCloneConstantFunction()
		{
			return Selvano.Utils.Calc.Context.DataFlowCalculationContext.GetCloneConstantFunction();
		}

		internal static BaseContext ToBaseContext(Selvano.Utils.Calc.Context.BaseContext context)
		{
			return (BaseContext)context;
		}

		internal static Selvano.Utils.DataFlow GetDataFlow(BaseContext context)
		{
			return (Selvano.Utils.DataFlow)context.Root;
		}
	}
}
