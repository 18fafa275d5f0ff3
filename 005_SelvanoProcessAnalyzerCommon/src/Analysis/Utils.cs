/*
 * Static helpers that classify AnalysisType values: whether a type depends on a model, supports
 * chunked evaluation, can write into a table, or is allowed in sandbox scripting. Most checks are
 * lookups in fixed HashSets. The model-binding check also needs the value to be a defined enum
 * member, and it treats KPI analyses specially by reading their settings.
 * GetAnalysisTypeFromParameters reads the type name from a parameter dictionary.
 */
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	public static class Utils
	{
		/// <summary>
		/// Checking if an analysis is bound to views and analysis model
		/// </summary>
		public static bool IsAnalysisBoundToModel(this AnalysisType analysisType)
		{
			// Undefined integer values cast to AnalysisType give false here, and so do the listed
			// types and Timeline, Etl and EtlReport.
			return Functions.IsInEnum<AnalysisType>((int)analysisType) &&
					AnalysisTypesNotBoundToModel.Contains(analysisType) == false &&
					analysisType != AnalysisType.Timeline &&
					analysisType != AnalysisType.Etl &&
					analysisType != AnalysisType.EtlReport;
		}

		/// <summary>
		/// isKpiAnalysis is true only for a KPI type that passes the first check. Such a KPI counts
		/// as bound unless its settings select the Database calculation context.
		/// </summary>
		public static bool IsAnalysisBoundToModel(this AnalysisType analysisType, IDictionary<string, string> parameters, out bool isKpiAnalysis)
		{
			isKpiAnalysis = false;
			if (IsAnalysisBoundToModel(analysisType))
			{
				if(analysisType == AnalysisType.KPI)
				{
					isKpiAnalysis = true;
					// The KPI settings are built from sanitised parameters with forDefaultSettings
					// set to false, only to read ContextType.
					var safeParams = parameters.GetSafeParameters();
					var settings = new Analysis.KpiAnalysisSettings(safeParams, false);
					return settings.ContextType != Selvano.Utils.Calc.CalculationContextType.Database;
				}
				else return true;
			}
			else return false;
		}

		/// <summary>
		/// Public so callers can test membership directly. IsAnalysisBoundToModel excludes every
		/// member of this set.
		/// </summary>
		public static readonly HashSet<AnalysisType> AnalysisTypesNotBoundToModel = new HashSet<AnalysisType>
		{
			AnalysisType.Models,
			AnalysisType.OperationLog,
			AnalysisType.UserPermissions,
			AnalysisType.IntegrationTable,
			AnalysisType.ModelReport,
			AnalysisType.ProjectReport,
			AnalysisType.DataTableReport,
			AnalysisType.ScriptReport,
			AnalysisType.EtlReport,
			AnalysisType.RunScript,
			AnalysisType.FilterReport,
			AnalysisType.FilterRuleReport,
			AnalysisType.ScriptLogReport
		};

		private static readonly HashSet<AnalysisType> AnalysisTypesSupportingChunkedEvaluation = new HashSet<AnalysisType>
		{
			AnalysisType.IntegrationTable,
			AnalysisType.Events,
			AnalysisType.Cases,
			AnalysisType.Flows,
			AnalysisType.EventTypes,
			AnalysisType.OperationLog,
			AnalysisType.UserPermissions
		};
		public static bool AnalysisSupportsChunkedEvaluation(AnalysisType analysisType)
		{
			return AnalysisTypesSupportingChunkedEvaluation.Contains(analysisType);
		}

		/// <summary>
		/// Reads the "AnalysisType" parameter and falls back to the default type's name. Enum.Parse
		/// ignores case here, accepts numeric strings, and throws ArgumentException for a name it
		/// does not know.
		/// </summary>
		public static AnalysisType GetAnalysisTypeFromParameters(this IDictionary<string, string> parameters, AnalysisType defaultAnalysisType = AnalysisType.Process)
		{
			var param = parameters.GetParameterValue("AnalysisType", defaultAnalysisType.ToString());
			return (AnalysisType)Enum.Parse(typeof(AnalysisType), param, true);
		}

		private static readonly HashSet<AnalysisType> AnalysesSupportingTableAsTarget = new HashSet<AnalysisType>
		{
			AnalysisType.Cases,
			AnalysisType.Events,
			AnalysisType.EventTypes,
			AnalysisType.Variations,
			AnalysisType.UserPermissions,
			AnalysisType.OperationLog,
			AnalysisType.Flows,
			AnalysisType.Influencers,
			AnalysisType.IntegrationTable,
			AnalysisType.ModelReport,
			AnalysisType.ProjectReport,
			AnalysisType.DataTableReport,
			AnalysisType.ScriptReport,
			AnalysisType.DurationInfluence
		};
		public static bool DoesAnalysisSupportTableAsTarget(AnalysisType analysisType)
		{
			return AnalysesSupportingTableAsTarget.Contains(analysisType);
		}

		private static readonly HashSet<AnalysisType> AnalysesNotSupportedInSandboxScripting = new HashSet<AnalysisType>
		{
			AnalysisType.Timeline,
			AnalysisType.Models,
			AnalysisType.Etl,
			AnalysisType.EtlReport
		};
		/// <summary>
		/// Like the model-binding check, this rejects integers outside the enum before testing the
		/// exclusion set.
		/// </summary>
		public static bool IsAnalysisSupportedInSandboxScripting(AnalysisType analysisType)
		{
			return Functions.IsInEnum<AnalysisType>((int)analysisType) && AnalysesNotSupportedInSandboxScripting.Contains(analysisType) == false;
		}
	}
}
