using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	/// <summary>
	/// Event analysis result: one row per event, plus the case to variation map, the case attribute
	/// values and the event type names of the cases shown. The base of EventLog.
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class EventAnalysis : AnalysisRowData
	{
		/// <summary>
		/// Pre-processing steps of an event log. Each step is one bit; EventData masks the steps
		/// done in the parallel pass over the events, and ModelLoaded, ModelEventLog and
		/// FilterEventLog are the sets a loaded model log and a filtered log need.
		/// </summary>
		[Flags]
		public enum PreProcessTypes
		{
			None = 0,
			NoChanges = None,
			Cases = 0x0001,
			CaseEvents = 0x0002,
			Variations = 0x0004,
			FlowsAndEventTypes = 0x0008,
			FlowOccurrences = 0x0010,
			FlowchartCosts = 0x0020,
			CaseObjectRelated = Cases | CaseEvents,
			DurationStatistics = 0x0080,
			AttributeTypeMaps = 0x0100,
			Focus = 0x0200,
			Filter = 0x0400,
			EventData = Cases | CaseEvents | Variations | FlowsAndEventTypes | FlowOccurrences | FlowchartCosts | CaseObjectRelated,
			ModelLoaded = Cases | Variations | FlowsAndEventTypes | AttributeTypeMaps,
			ModelEventLog = ModelLoaded,
			FilterEventLog = ModelLoaded | Filter
		}

		/// <summary>
		/// Pairs of case id and variation id.
		/// </summary>
		[DataMember]
		public IEnumerable<long[]> CaseIdToVariationIdMap { get; set; }

		/// <summary>
		/// The attribute values of the cases, one array per case.
		/// </summary>
		[DataMember]
		public IEnumerable<object[]> CaseAttributeValues { get; set; }

		[DataMember]
		public IDictionary<long, string> EventTypeNames { get; set; }

		public EventAnalysis(ICoreInterface core, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
			: base(core, translator, AnalysisType.Events, objectCounts, Functions.GetSafeParameters(parameters), childAnalyses)
		{
		}

		public EventAnalysis(ICoreInterface core, ObjectCounts objectCounts, IDictionary<string, string> parameters)
			: this(core, Translator.GetDefaultTranslator(), objectCounts, parameters)
		{
		}

		public EventAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis) : base(core, analysis)
		{
			var events = (ServiceReference.EventAnalysis)analysis;
			CaseIdToVariationIdMap = events.CaseIdToVariationIdMap;
			CaseAttributeValues = events.CaseAttributeValues;
			EventTypeNames = events.EventTypeNames;
		}

		public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
		{
			return copyFrom != null ? new EventAnalysisSettings(copyFrom) : new EventAnalysisSettings(Translator.GetDefaultTranslator());
		}

		/// <summary>
		/// A plain event analysis has nothing to pre-process; EventLog does the work.
		/// </summary>
		internal virtual void PreProcess(PreProcessTypes types, bool forcePreprocess = false)
		{
		}

		/// <summary>
		/// The columns follow the cells of the event rows: case name (unless ids are used), event id
		/// (when asked), case id and event type id or the event type name, time, event cost, total
		/// cost and the selected event attributes.
		/// </summary>
		public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis, List<string> extraColumns)
		{
			var settings = new EventAnalysisSettings(analysis.Parameters);
			analysis.Settings = settings;
			var table = new SimpleDataTable(analysis.Translate("Events"));
			if (!settings.UseIdsInsteadOfNames)
				table.AddColumn(analysis.Translate("Case"), mode: ColumnSortMode.AlphabeticalOnly, databaseType: "NVARCHAR(440)");
			if (settings.IncludeEventIds)
				table.AddColumn(analysis.Translate("#Id#"), databaseType: "BIGINT");
			if (settings.UseIdsInsteadOfNames)
			{
				table.AddColumn(analysis.Translate("Case Id"), databaseType: "BIGINT");
				table.AddColumn(analysis.Translate("Event Type Id"), databaseType: "BIGINT");
			}
			else
				table.AddColumn(analysis.Translate("Event Type"), databaseType: "NVARCHAR(440)");
			if (settings.UseMillisecondsSince1970DateTimeFormatting)
				table.AddColumn(analysis.Translate("Time"), databaseType: "FLOAT");
			else
				table.AddColumn(analysis.Translate("Time"), isDateTime: true, databaseType: "DATETIME");
			table.AddColumn(analysis.Translate("Event Cost"), databaseType: "FLOAT");
			table.AddColumn(analysis.Translate("Total Cost"), databaseType: "FLOAT");
			if (extraColumns != null)
			{
				foreach (var col in extraColumns)
					table.AddColumn(analysis.Translate(col), databaseType: "SQL_VARIANT");
			}
			return table;
		}

		public override GenericAnalysis MakeShallowCopy()
		{
			var result = new EventAnalysis(Core, Translator, ObjectCounts, Parameters);
			result.ShallowCopyFrom(this);
			return result;
		}

		protected override void ShallowCopyFrom(GenericAnalysis other)
		{
			base.ShallowCopyFrom(other);
			var analysis = (EventAnalysis)other;
			CaseIdToVariationIdMap = analysis.CaseIdToVariationIdMap;
			CaseAttributeValues = analysis.CaseAttributeValues;
			EventTypeNames = analysis.EventTypeNames;
		}
	}
}
