/*
 * Exposes a Dashboard to the calculation-expression engine by registering properties and functions
 * for this context type on the shared FunctionLibrary instance. Every registered lambda receives
 * the generic context, casts it with ToBaseContext and reads the dashboard from the context's Root
 * through GetDashboard, so Root must hold a Dashboard. Simple properties read dashboard fields
 * directly. CreatedBy, LastModifiedBy and Project go through Core and need project read access.
 * DeletePermanently and Modify change the stored dashboard through Core and need both read and
 * write access.
 */
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using System;
using System.Linq;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class DashboardCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterProperties<DashboardCalculationContext>(
			[
				Property(
					nameof(Dashboard.Id),
					(context) => GetDashboard(ToBaseContext(context)).Id),
				Property(
					nameof(Dashboard.Name),
					(context) => GetDashboard(ToBaseContext(context)).Name),
				Property(
					nameof(Dashboard.Identifier),
					(context) => GetDashboard(ToBaseContext(context)).Identifier),
				Property(
					nameof(Dashboard.Description),
					(context) => GetDashboard(ToBaseContext(context)).Description),
				Property(
					"CreatedBy",
					(c) =>
					{
						BaseContext context = ToBaseContext(c);
						// GetUsers is passed a one-element id array; FirstOrDefault yields null
						// when no user comes back instead of throwing.
						return context.Core.GetUsers([ GetDashboard(context).CreatedByUserId ]).FirstOrDefault();
					},
					null, PreProcessTypes.None, FunctionDefinition.FlagsType.ProjectReadRequired),
				Property(
					nameof(Dashboard.CreatedDate),
					(context) => GetDashboard(ToBaseContext(context)).CreatedDate),
				Property(
					"LastModifiedBy",
					(c) =>
					{
						BaseContext context = ToBaseContext(c);
						return context.Core.GetUsers([ GetDashboard(context).LastModifiedByUserId ]).FirstOrDefault();
					},
					null, PreProcessTypes.None, FunctionDefinition.FlagsType.ProjectReadRequired),
				Property(
					nameof(Dashboard.LastModifiedDate),
					(context) => GetDashboard(ToBaseContext(context)).LastModifiedDate),

				Property(
					nameof(Dashboard.ProjectId),
					(context) => GetDashboard(ToBaseContext(context)).ProjectId),
				Property(
					"Project",
					(c) =>
					{
						BaseContext context = ToBaseContext(c);
						// The project is looked up by the dashboard's ProjectId, so this property
						// returns a project object rather than the bare id that the ProjectId
						// property returns.
						return context.Core.GetProject(GetDashboard(context).ProjectId, null, true);
					},
					null, PreProcessTypes.None, FunctionDefinition.FlagsType.ProjectReadRequired),
				Property(
					nameof(Dashboard.Content),
					(context) => GetDashboard(ToBaseContext(context)).Content)
			]);

			FunctionLibrary.Instance.RegisterFunctions<DashboardCalculationContext>(
			[
				Function(
					"DeletePermanently",
					null,
					(c, _) =>
					{
						BaseContext context = ToBaseContext(c);
						// The dashboard is deleted by its Id; the function then reports true,
						// while any exception from DeleteDashboard propagates to the caller.
						context.Core.DeleteDashboard(GetDashboard(context).Id);
						return true;
					},
					PreProcessTypes.None,
					FunctionDefinition.FlagsType.ProjectWriteRequired | FunctionDefinition.FlagsType.ProjectReadRequired),
				Function(
					"Modify",
					[new FunctionDefinition.ParameterDefinition("parameters", true)],
					(c, args) =>
					{
						BaseContext context = ToBaseContext(c);

						// The single argument is evaluated first and then turned into a dictionary
						// with case-insensitive keys, so "name" and "Name" address the same entry.
						var parameters=Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(context.EvaluateChildExpression(args.Parameters[0]), false,  StringComparer.InvariantCultureIgnoreCase);
						// The dashboard's update goes through Core, and its return value is passed
						// back unchanged as the function result.
						return context.Core.UpdateDashboard(GetDashboard(context).Id, parameters);
					},
					PreProcessTypes.None,
					FunctionDefinition.FlagsType.ProjectWriteRequired | FunctionDefinition.FlagsType.ProjectReadRequired)
			]);
		}

		/// <summary>
		/// Casting Root throws InvalidCastException if the context was built over something other
		/// than a Dashboard.
		/// </summary>
		public Dashboard Dashboard => (Dashboard)Root;
		/// <summary>
		/// Gives expression text that leads back to this context; for example, a dashboard with Id
		/// 42 yields "DashboardById(42)".
		/// </summary>
		public override string ContextAsExpression => $"DashboardById({Dashboard.Id})";

		public DashboardCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
		{
		}

		/// <summary>
		/// Casts the library-level context to the BaseContext that exposes Core; the cast throws if
		/// the context is of another type.
		/// </summary>
		internal static BaseContext ToBaseContext(Selvano.Utils.Calc.Context.BaseContext context)
		{
			return (BaseContext)context;
		}

		internal static Dashboard GetDashboard(Selvano.Utils.Calc.Context.BaseContext context)
		{
			return (Dashboard)context.Root;
		}
	}
}
