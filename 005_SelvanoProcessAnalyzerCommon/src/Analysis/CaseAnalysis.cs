/*
 * Defines the case table analysis: the table schema (translated column captions plus SQL column
 * types) and the way the analysis is copied. InitializeDataTable builds the columns in a fixed
 * order: eight base columns, then optional duration-group, start, end and variation columns chosen
 * by the CaseAnalysisSettings flags, then caller-supplied extra columns. GetColumnDatabaseTypes
 * later walks an existing table's columns by position and repeats the same flag checks in the same
 * order. That is why both methods must keep their flag order in step. Copies rebuild their
 * settings from the source parameters.
 */
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	/// <summary>
	/// Row-based analysis whose Parameters are interpreted as CaseAnalysisSettings by the schema
	/// and copy methods below.
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class CaseAnalysis : AnalysisRowData
	{
		/// <summary>
		/// Parameters pass through GetSafeParameters before reaching the base, and the analysis
		/// type is always fixed to AnalysisType.Cases.
		/// </summary>
		public CaseAnalysis(ICoreInterface core, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
			: base(core, translator, AnalysisType.Cases, objectCounts, parameters.GetSafeParameters(), childAnalyses)
		{
		}

		/// <summary>
		/// Builds the analysis from a service-side GenericAnalysis instance, leaving all state
		/// handling to the base class.
		/// </summary>
		public CaseAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis)
		{
		}

		/// <summary>
		/// A null copyFrom gives settings holding only the defaults under the default translator.
		/// Otherwise the given key/value pairs are applied on top of those defaults.
		/// </summary>
		public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
		{
			if (copyFrom != null)
				return new CaseAnalysisSettings(copyFrom);
			else
				return new CaseAnalysisSettings(Translator.GetDefaultTranslator());
		}

		/// <summary>
		/// Should return the column database types for base columns (before go through ModifyDataTable method of the inherited classes)
		/// </summary>
		protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
		{
			// Settings are rebuilt from this analysis's Parameters, so the flag checks below see
			// the same values InitializeDataTable used, as long as Parameters has not changed
			// since.
			var settings = new CaseAnalysisSettings(Parameters);

			var columns = Contents.Columns;
			// Running column index: every appended type uses columns[i++], so a caption and its
			// type pair up purely by position.
			int i = 0;
			// These eight entries match the eight fixed columns that InitializeDataTable adds
			// first, in the same order and with the same types.
			var result = new List<Tuple<string, string>>
			{
				new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(440)"),
				new Tuple<string, string>(columns[i++].Caption, "BIGINT"),
				new Tuple<string, string>(columns[i++].Caption, "DATETIME"),
				new Tuple<string, string>(columns[i++].Caption, "DATETIME"),
				new Tuple<string, string>(columns[i++].Caption, "FLOAT"),
				new Tuple<string, string>(columns[i++].Caption, "INT"),
				new Tuple<string, string>(columns[i++].Caption, "INT"),
				new Tuple<string, string>(columns[i++].Caption, "FLOAT")
			};

			// Each set flag consumes the next column. For example, ShowDurations = Day | Week (8 +
			// 16 = 24) makes columns 8 and 9 INT, and the start and end checks then continue from
			// index 10. With the default value 0, no duration column is consumed.
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Second))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Minute))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Hour))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Day))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Week))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Month))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Quarter))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			if (settings.ShowDurations.HasFlag(CaseAnalysisSettings.ShowDurationsType.Year))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));

			if (settings.ShowStarts.HasFlag(CaseAnalysisSettings.ShowStartsType.Weekday))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(64)"));
			if (settings.ShowStarts.HasFlag(CaseAnalysisSettings.ShowStartsType.Month))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(64)"));
			if (settings.ShowStarts.HasFlag(CaseAnalysisSettings.ShowStartsType.Year))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));

			if (settings.ShowEnds.HasFlag(CaseAnalysisSettings.ShowEndsType.Weekday))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(64)"));
			if (settings.ShowEnds.HasFlag(CaseAnalysisSettings.ShowEndsType.Month))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(64)"));
			if (settings.ShowEnds.HasFlag(CaseAnalysisSettings.ShowEndsType.Year))
				result.Add(new Tuple<string, string>(columns[i++].Caption, "INT"));
			// Variation id and path columns come after all start and end columns, matching their
			// position in InitializeDataTable.
			if (settings.ShowVariationIds)
				result.Add(new Tuple<string, string>(columns[i++].Caption, "BIGINT"));
			if (settings.ShowVariationPaths)
				result.Add(new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(MAX)"));

			// Any columns left after the flagged ones are the extra columns that
			// InitializeDataTable typed SQL_VARIANT. If the settings have fewer flags set than the
			// table has columns, the leftover flagged columns also land here as SQL_VARIANT.
			while(i < columns.Count)
			{
				result.Add(new Tuple<string, string>(columns[i].Caption, "SQL_VARIANT"));
				i++;
			}

			return result;

		}

		/// <summary>
		/// Builds the empty table for the given analysis, not for this instance. All captions pass
		/// through analysis.Translate, and each column gets a database type. A null extraColumns
		/// list adds no trailing columns.
		/// </summary>
		public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis, List<string> extraColumns)
		{
			SimpleDataTable table = new SimpleDataTable(analysis.Translate("Cases"));
			// Name and Start Time are limited to alphabetical sorting, and #Id# shows percentages.
			// Only Duration Days is formatted with two decimals.
			table.AddColumn(analysis.Translate("Name"), mode: ColumnSortMode.AlphabeticalOnly, hiddenColumn: false, databaseType: "NVARCHAR(440)");
			table.AddColumn(analysis.Translate("#Id#"), showPercentages: true, databaseType: "BIGINT");
			table.AddColumn(analysis.Translate("Start Time"), mode: ColumnSortMode.AlphabeticalOnly, isDateTime: true, databaseType: "DATETIME");
			table.AddColumn(analysis.Translate("End Time"), isDateTime: true, databaseType: "DATETIME");
			table.AddColumn(analysis.Translate("Duration Days"), numberDecimals: 2, databaseType: "FLOAT");
			table.AddColumn(analysis.Translate("Event Count"), databaseType: "INT");
			table.AddColumn(analysis.Translate("Event Type Count"), databaseType: "INT");
			table.AddColumn(analysis.Translate("Event Cost"), databaseType: "FLOAT");


			// Parsing the parameters here and storing them on analysis.Settings is a side effect.
			// The same settings object then decides which optional columns follow.
			var settings = new CaseAnalysisSettings(analysis.Parameters);
			analysis.Settings = settings;
			// Each optional group is tested with a bitwise AND against its own bit, so several
			// groups can be on at once. Durations come first (second through year), then start
			// parts, end parts and variation columns.
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Second) == Analysis.CaseAnalysisSettings.ShowDurationsType.Second)
				table.AddColumn(analysis.Translate("Dur. Second Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Minute) == Analysis.CaseAnalysisSettings.ShowDurationsType.Minute)
				table.AddColumn(analysis.Translate("Dur. Minute Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Hour) == Analysis.CaseAnalysisSettings.ShowDurationsType.Hour)
				table.AddColumn(analysis.Translate("Dur. Hour Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Day) == Analysis.CaseAnalysisSettings.ShowDurationsType.Day)
				table.AddColumn(analysis.Translate("Dur. Day Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Week) == Analysis.CaseAnalysisSettings.ShowDurationsType.Week)
				table.AddColumn(analysis.Translate("Dur. Week Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Month) == Analysis.CaseAnalysisSettings.ShowDurationsType.Month)
				table.AddColumn(analysis.Translate("Dur. Month Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Quarter) == Analysis.CaseAnalysisSettings.ShowDurationsType.Quarter)
				table.AddColumn(analysis.Translate("Dur. Quarter Group"), databaseType: "INT");
			if ((settings.ShowDurations & Analysis.CaseAnalysisSettings.ShowDurationsType.Year) == Analysis.CaseAnalysisSettings.ShowDurationsType.Year)
				table.AddColumn(analysis.Translate("Dur. Year Group"), databaseType: "INT");

			if ((settings.ShowStarts & Analysis.CaseAnalysisSettings.ShowStartsType.Weekday) == Analysis.CaseAnalysisSettings.ShowStartsType.Weekday)
				table.AddColumn(analysis.Translate("StartWeekday"), databaseType: "NVARCHAR(64)");
			if ((settings.ShowStarts & Analysis.CaseAnalysisSettings.ShowStartsType.Month) == Analysis.CaseAnalysisSettings.ShowStartsType.Month)
				table.AddColumn(analysis.Translate("StartMonth"), databaseType: "NVARCHAR(64)");
			if ((settings.ShowStarts & Analysis.CaseAnalysisSettings.ShowStartsType.Year) == Analysis.CaseAnalysisSettings.ShowStartsType.Year)
				table.AddColumn(analysis.Translate("StartYear"), databaseType: "INT");
			if ((settings.ShowEnds & Analysis.CaseAnalysisSettings.ShowEndsType.Weekday) == Analysis.CaseAnalysisSettings.ShowEndsType.Weekday)
				table.AddColumn(analysis.Translate("EndWeekday"), databaseType: "NVARCHAR(64)");
			if ((settings.ShowEnds & Analysis.CaseAnalysisSettings.ShowEndsType.Month) == Analysis.CaseAnalysisSettings.ShowEndsType.Month)
				table.AddColumn(analysis.Translate("EndMonth"), databaseType: "NVARCHAR(64)");
			if ((settings.ShowEnds & Analysis.CaseAnalysisSettings.ShowEndsType.Year) == Analysis.CaseAnalysisSettings.ShowEndsType.Year)
				table.AddColumn(analysis.Translate("EndYear"), databaseType: "INT");
			if (settings.ShowVariationIds)
				table.AddColumn(analysis.Translate("Variation Id"), databaseType: "BIGINT");
			if (settings.ShowVariationPaths)
				table.AddColumn(analysis.Translate("Event Type String"), databaseType: "NVARCHAR(MAX)");

			// Extra column names are translated too. They are all typed SQL_VARIANT, because
			// nothing here fixes their type.
			if (extraColumns != null)
			{
				foreach (var col in extraColumns)
				{
					table.AddColumn(analysis.Translate(col), databaseType: "SQL_VARIANT");
				}
			}

			return table;
		}

		/// <summary>
		/// The copy starts from this instance's core, translator, counts and parameters, with no
		/// child analyses. ShallowCopyFrom then copies the base state and replaces the parameters.
		/// </summary>
		public override GenericAnalysis MakeShallowCopy()
		{
			var other = new CaseAnalysis(Core, Translator, ObjectCounts, Parameters, null);
			other.ShallowCopyFrom(this);
			return other;
		}

		/// <summary>
		/// The cast throws InvalidCastException unless other is a CaseAnalysis.
		/// </summary>
		protected override void ShallowCopyFrom(GenericAnalysis other)
		{
			base.ShallowCopyFrom(other);
			var analysis = (CaseAnalysis)other;
			// Replaces Parameters with a newly built CaseAnalysisSettings that applies the
			// source's parameters over fresh defaults, so the copy and the source hold separate
			// settings objects.
			Parameters = new CaseAnalysisSettings(analysis.Parameters);
		}
	}
}
