/*
 * Adds a Persist function on top of the shared data-frame registration. Property and function
 * lookups for a SimpleDataTable Root are routed through the static helpers of
 * Selvano.Utils.Calc.Context.DataFrameCalculationContext. Persist fills default import parameters
 * from the event log, imports the frame as a table, and returns the resulting data table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class DataFrameCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary()
		{
			// The shared data-frame members are registered before Persist is added for this
			// context type.
			Selvano.Utils.Calc.Context.DataFrameCalculationContext.RegisterToFunctionLibrary();
			FunctionLibrary.Instance.RegisterFunctions(new[]
			{
				new BuiltInFunction(typeof(DataFrameCalculationContext), "Persist", parameters: new[]
						{
							new FunctionDefinition.ParameterDefinition("dataTableName"),
							new FunctionDefinition.ParameterDefinition("parameters", false)
						},
					functionBody: (c, args) =>
					{
						var context = (BaseContext) c;
						var dataFrame = (SimpleDataTable) context.Root;
						var dataTableName = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), System.Globalization.CultureInfo.InvariantCulture);
						// Without a second argument an empty dictionary is used, so the defaults
						// below can still be filled in.
						var parameters = args.Parameters.Length > 1 ? Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1])) : new Dictionary<string, string>();
						// FilterId and ProjectId are filled only when the caller omitted them and
						// an event log is present; Append defaults to false.
						if (!parameters.ContainsKey("FilterId") && context.EventLog != null) parameters["FilterId"] = context.EventLog.ViewId.ToString();
						if (!parameters.ContainsKey("ProjectId") && context.EventLog != null) parameters["ProjectId"] = context.EventLog.ModelInformation.ProjectId.ToString();
						if (!parameters.ContainsKey("Append")) parameters["Append"] = false.ToString(System.Globalization.CultureInfo.InvariantCulture);
						// DataTableName and ImportMode are always overwritten, so values supplied
						// in the parameters argument have no effect for these two keys.
						parameters["DataTableName"] = dataTableName;
						parameters["ImportMode"] = ((int) ImportMode.Table).ToString();
						// If Import does not return a ProjectTableId, id falls back to 0, and that
						// id is still passed to GetDataTables.
						var id = (context.Core.Import(dataFrame, parameters) as ProjectTableId)?.DataTableId ?? 0;
						return context.Core.DataTableManager.GetDataTables(new[] {id}).First();
					})
			});
		}

		private SimpleDataTable DataFrame { get { return (SimpleDataTable)Root; } }
		public DataFrameCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
		{
		}

		public override bool EvaluateProperty(string name, out object result)
		{
			// Base properties take precedence; only names the base cannot resolve go to the
			// data-frame helper.
			return base.EvaluateProperty(name, out result) || Selvano.Utils.Calc.Context.DataFrameCalculationContext.EvaluateCustomProperty(this, DataFrame, name, out result);
		}

		public override bool EvaluatePropertyFromChildContext(Selvano.Utils.Calc.Context.BaseContext childContext, string name, out object result)
		{
			// For lookups from a child context the order is reversed, and the data-frame helper is
			// tried before the base.
			return Selvano.Utils.Calc.Context.DataFrameCalculationContext.EvaluatePropertyFromChildContext(this, DataFrame, childContext, name, out result) || base.EvaluatePropertyFromChildContext(childContext, name, out result);
		}

		public override bool EvaluateFunctionFromChildContext(Selvano.Utils.Calc.Context.BaseContext childContext, string name, FunctionArgs args, out object result)
		{
			return Selvano.Utils.Calc.Context.DataFrameCalculationContext.EvaluateFunctionFromChildContext(this, DataFrame, childContext, name, args, out result) || base.EvaluateFunctionFromChildContext(childContext, name, args, out result);
		}
	}
}
