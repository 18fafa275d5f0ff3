/*
 * Makes a process-mining model available to the expression calculator. The static registration
 * adds named properties and one function to the shared function library. Each of them gets its
 * model by casting the evaluation context and reading its Root. Simple properties read fields of
 * the model directly. The others go through the context's Core to fetch event logs, the project,
 * cache status or integration tables. The count properties go through a permission check and yield
 * null when it fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using static Selvano.Utils.Calc.FunctionDefinition;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	/// <summary>
	/// Calculation context whose Root is a Model; all registered members resolve the model through
	/// the static GetContext and GetModel pair.
	/// </summary>
	public class ModelCalculationContext : BaseContext
	{
		#region FunctionLibrary Registrations

		public static new void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterProperties(new[]
			{
				new BuiltInProperty(typeof(ModelCalculationContext), "Id",
					context => GetModel(GetContext(context)).ModelId ?? 0, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "DefaultFilterId",
					context => GetModel(GetContext(context)).DefaultViewId, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "ProjectId",
					context => GetModel(GetContext(context)).ProjectId, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "Name",
					context => GetModel(GetContext(context)).Name, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "Description",
					context => GetModel(GetContext(context)).Description, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "ConfigurationJson",
					context => GetModel(GetContext(context)).ConfigurationJson, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "EventLog",
					c =>
                    {
						// Fetches the event log for the model's view id with the view part
						// cleared. It is then preprocessed with the context's default types, which
						// DefaultFilterEventLog does not do.
						var context = GetContext(c);
                        var eventLog = context.Core.GetEventLog(GetModel(context).ModelViewId.ReplaceViewId(null),
						   "Expression: EventLog");
						eventLog.PreProcess(context.DefaultPreProcessTypes, false);
						return eventLog;
                    }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "DefaultFilterEventLog",
					c => { var context = GetContext(c); return context.Core.GetEventLog(GetModel(context).ModelViewId,
							"Expression: DefaultFilterEventLog"); }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "EventAttributes", 
					c =>
					{
						var context = GetContext(c);
						// A null attribute collection becomes an empty array, so the expression
						// never receives null here.
						return context.Core.GetEventLog(GetModel(context).ModelViewId.ReplaceViewId(null),
                            "Expression: EventAttributes").VisibleEventAttributes?.Cast<object>().ToArray() ??
                               new object[] {};
                    }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "CaseAttributes",
					c =>
					{
						var context = GetContext(c);
						return context.Core.GetEventLog(GetModel(context).ModelViewId.ReplaceViewId(null),
							"Expression: CaseAttributes").VisibleCaseAttributes?.Cast<object>().ToArray() ??
                               new object[] {};
                    }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "Project",
					c =>
					{
						var context = GetContext(c);
						return context.Core.GetProject(GetModel(context).ProjectId);
                    }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "Status",
					c =>
					{
						var context = GetContext(c);
						var model = GetModel(context);
						// Loading is checked first, so a model being loaded reports Loading even
						// if event logs are already cached.
						if (context.Core.IsModelLoading(model.Id))
							return "Loading";
						// Online needs at least one cached model event log; anything else is
						// Offline.
						if (context.Core.GetCacheStatus(model.Id).ModelEventLogCount >= 1)
							return "Online";
						return "Offline";
                    }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NCache", 
					c => { var context = GetContext(c); return context.Core.GetCacheStatus(GetModel(context).Id).ItemCount; }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "EstimatedMemory",
					c => {
						var context = GetContext(c);
						var model = GetModel(context);
						// With more than one cache item and no load running, the real variation
						// count of the loaded log is used. Otherwise it is estimated as one plus a
						// fifth of the cases, e.g. NCases 1000 gives (int)201.0 = 201.
						var estVariationCount = context.Core
							.GetCacheStatus(model.Id).ItemCount > 1 && !context.Core.IsModelLoading(model.Id)
							? context.Core
							    .GetEventLog(model.ModelViewId.ReplaceViewId(null), "Expression: EstimateMemory").ModelEventLog
							    .Variations.Count
							: (int) (1 + model.NCases * 0.2);
						// Missing model counts are passed as 0 to the size estimate.
						var estimate = EventLog.GetMemoryUsageEstimateForEventLog(model.NEvents ?? 0, model.NEventAttributes ?? 0,
							model.NCases ?? 0, model.NCaseAttributes ?? 0, model.NEventTypes ?? 0, estVariationCount);
						ProgressHelper.AddMessage($"In-memory: EventLog size estimation {estimate} bytes.", ErrorCode.DebugMessage);
						return estimate; }, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NCases", 
					context => GetModelOrDefault(context)?.NCases, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NEvents", 
					context => GetModelOrDefault(context)?.NEvents, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NEventTypes", 
					context => GetModelOrDefault(context)?.NEventTypes, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NCaseAttributes", 
					context => GetModelOrDefault(context)?.NCaseAttributes, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NEventAttributes", 
					context => GetModelOrDefault(context)?.NEventAttributes, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NFilters", 
					context => GetModelOrDefault(context)?.NViews, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NBookmarks", 
					context => GetModelOrDefault(context)?.NReports, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "NOpens", 
					context => GetModel(GetContext(context)).NAnalyses, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "CreatedDate", 
					context => GetModel(GetContext(context)).CreatedDate, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "LastModifiedDate", 
					context => GetModel(GetContext(context)).LastModifiedDate, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "LastImportDate", 
					context => GetModel(GetContext(context)).LastImportDate, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "CasesDatatable",
					c =>
					{
						var context = GetContext(c);
						var model = GetModel(context);
						// Yields null unless the model's case data source is a named data table
						// that exists in the model's project.
						return GetDataTable(context, model.ProjectId, model.Configuration?.DataSource?.Cases);
					}, requiredPreProcessTypes: PreProcessTypes.None),
				new BuiltInProperty(typeof(ModelCalculationContext), "EventsDatatable",
					c =>
					{
						var context = GetContext(c);
						var model = GetModel(context);
						return GetDataTable(context, model.ProjectId, model.Configuration?.DataSource?.Events);
					}, requiredPreProcessTypes: PreProcessTypes.None),
			});

			#region Functions

			FunctionLibrary.Instance.RegisterFunctions(new[]
			{
				new BuiltInFunction(typeof(ModelCalculationContext), "ResetModelCache", 
					new [] { new ParameterDefinition("reloadModel", false) }, 
				(context, args) => {
				// Returns null without resetting anything when the model has no id or a
				// non-positive one; a null ModelId counts as 0.
				var c = GetContext(context);
				var model = GetModel(c);
				var modelId = model.ModelId ?? 0;
				if (modelId <= 0)
					return null;
				var parameters = new Dictionary<string, string>();
				// The optional reloadModel argument is evaluated, converted to bool and stored as
				// the invariant string "True" or "False". Without it, the dictionary is passed
				// empty.
				if (args.Parameters.Length > 0)
					parameters["ReloadModel"] =
						Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture)
							.ToString(CultureInfo.InvariantCulture);
				c.Core.ResetModelCache(modelId, parameters);
				return model;
			}, requiredPreProcessTypes: PreProcessTypes.None)
			});

			#endregion
		}

		#endregion
		
		public ModelCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
		{ }

		/// <summary>
		/// Resolves a data source to an integration table, or null when the source is missing, has
		/// no table name or is not of type DataTable. The Integration object must be a SqlCore, or
		/// the cast throws. A table name not found in the project gives null, and so does a lookup
		/// returning no tables.
		/// </summary>
		private static IntegrationTable GetDataTable(BaseContext context, long projectId, Model.DataSourceParameters parameters)
		{
			if (parameters == null || parameters.DataTableName == null || parameters.DataSourceType != Model.DataSourceTypes.DataTable)
				return null;
			var sqlCore = (Integration.SqlCore)context.Core.Integration;
			var tableId = sqlCore.GetTableIdByName(projectId, parameters.DataTableName);
			if (tableId == null)
				return null;
			return sqlCore.GetIntegrationTables(new[] { tableId.Value }).FirstOrDefault();
		}

		/// <summary>
		/// Casts the calculator's general context to the BaseContext this class derives from, which
		/// carries Core and DefaultPreProcessTypes; any other context type throws
		/// InvalidCastException.
		/// </summary>
		internal static BaseContext GetContext(Selvano.Utils.Calc.Context.BaseContext context)
		{
			return (BaseContext)context;
		}

		/// <summary>
		/// The model this context is rooted at.
		/// </summary>
		public Model Model => GetModel(this);

		/// <summary>
		/// The context's Root must be a Model, or the cast throws.
		/// </summary>
		internal static Model GetModel(BaseContext context)
		{
			return (Model)context.Root;
		}

		/// <summary>
		/// The events of this OCEL model seen from the perspective's object type: each event of its
		/// event types once for each object of the type. Without an object type there is no
		/// perspective to apply; earlyReturn is then set and the model's events are returned as they are.
		/// </summary>
		internal Selvano.Utils.Calc.Sql.SqlDataFrame OcelApplyPerspective(SelectionConfiguration configuration, bool supportsVariantColumnDataType, out bool earlyReturn)
		{
			var objectType = configuration?.Perspective?.ObjectType;
			earlyReturn = objectType == null;
			// Without a perspective, the model's own OCEL event frame is used as is. Otherwise an
			// expression is built from the object type and the perspective's event types.
			var events = earlyReturn ? "_model.OcelEvents.SqlDataFrame"
				: InMemory.Calc.ExpressionBuilder.ModelFilterCache.OcelGetEventsDataExpression(objectType, configuration.Perspective.EventTypes);
			// Binds _model to this model by id so that either events expression can refer to it,
			// then evaluates the two statements as one script.
			return (Selvano.Utils.Calc.Sql.SqlDataFrame)EvaluateExpression($"let _model = ModelById({Model.Id});\r\n{events}");
		}

		/// <summary>
		/// Returns the model when it has no in-model permissions or the session user holds Read
		/// permission on its project, else null. NOpens and the date and name properties read
		/// through GetModel and skip this check.
		/// </summary>
		internal static Model GetModelOrDefault(Selvano.Utils.Calc.Context.BaseContext c)
		{
			var context = GetContext(c);
			var model = GetModel(context);
			return !model.HasInModelPermissions ||
			       context.Core.SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, model.ProjectId)
				? model
				: null;
		}
	}
}
