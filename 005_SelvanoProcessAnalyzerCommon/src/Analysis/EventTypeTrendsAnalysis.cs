/*
 * Builds the event type trends analysis result and holds its settings. The analysis class creates
 * the result table with a name column, an id column, a visible count column sorted descending and
 * one column per trend period, and maps columns to database types when the table is stored. The
 * settings class keeps trend options as strings in its keyed store, with monthly periods and a
 * maximum count of 1000 as defaults.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
  [DataContract(Namespace = Constants.DataContractNamespace)]
  public class EventTypeTrendsAnalysis : AnalysisRowData
  {
    public EventTypeTrendsAnalysis(ICoreInterface core, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
      : base(core, translator, AnalysisType.EventTypeTrends, objectCounts, Functions.GetSafeParameters(parameters), childAnalyses) { }

    public EventTypeTrendsAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis)
      : base(core, analysis) { }

    /// <summary>
    /// Types are positional: the first column becomes NVARCHAR(440) and every later column INT. The
    /// three indexed reads need at least three columns, or columns[i++] throws. After the
    /// initializer i is 3, so the loop resumes at the fourth column; five columns give one NVARCHAR
    /// entry and four INT entries.
    /// </summary>
    protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
    {
      var columns = Contents.Columns;
      var i = 0;
      var result = new List<Tuple<string, string>>
      {
        new Tuple<string, string>(columns[i++].Caption, "NVARCHAR(440)"),
        new Tuple<string, string>(columns[i++].Caption, "INT"),
        new Tuple<string, string>(columns[i++].Caption, "INT")
      };

      for (; i < columns.Count; i++)
      {
        result.Add(new Tuple<string, string>(columns[i].Caption, "INT"));
      }

      return result;
    }

    /// <summary>
    /// Captions are translated through the given analysis, and analysis.Settings is replaced with
    /// trend settings parsed from analysis.Parameters. Columns come in the order Name, Id, Visible
    /// Count, then one per trendList entry in list order, so rows must supply values in that order.
    /// An empty trendList yields only the three fixed columns.
    /// </summary>
    public SimpleDataTable InitializeDataTable(AnalysisRowData analysis, List<string> trendList, string nativeName = "EventTypeTrends")
    {
      var dt = new SimpleDataTable(analysis.Translate(nativeName));

      dt.AddColumn(analysis.Translate("Name"), ColumnSortMode.None, false, false, false, null, false, "NVARCHAR(440)");
      var settings = new EventTypeTrendsAnalysisSettings(analysis.Parameters);
      analysis.Settings = settings;
      dt.AddColumn(analysis.Translate("Id"), ColumnSortMode.None, false, true, false, null, false, "SQL_VARIANT");

      dt.AddColumn(analysis.Translate("Visible Count"), ColumnSortMode.Descending, false, false, false, null, false, "SQL_VARIANT");
      for (var i = 0; i < trendList.Count; i++)
      {
        dt.AddColumn(analysis.Translate(trendList[i]), ColumnSortMode.None, false, false, false, null, false, "SQL_VARIANT");
      }

      return dt;
    }
  }

  [Serializable]
  public class EventTypeTrendsAnalysisSettings : AnalysisSettings
  {
    /// <summary>
    /// Trend period level for trend analysis.
    /// </summary>
    public TimeGroup.TrendPeriodLevel TrendPeriodLevel
    {
      get { return TrendAnalysisSettings.GetTrendPeriodLevel(this); }
      // Stored as the enum member name, for example "Month"; reading it back goes through
      // TrendAnalysisSettings.
      set { this["TrendPeriodLevel"] = value.ToString(); }
    }

    /// <summary>
    /// Trend analysis will contain at most this many trend periods in addition to possible start and end sum periods.
    /// </summary>
    public int TrendMaximumCount
    {
      get { return TrendAnalysisSettings.GetTrendMaximumCount(this); }
      set { this["TrendMaximumCount"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Trend analysis will contain start time and date in addition to individial rows.
    /// </summary>
    public string TrendStartTime
    {
      get { return TrendAnalysisSettings.GetTrendStartTime(this); }
      // Assigning null throws a NullReferenceException because ToString is called on the value.
      set { this["TrendStartTime"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// A call with no arguments binds here rather than to the optional-parameter overload, since C#
    /// prefers the candidate that needs no default arguments.
    /// </summary>
    public EventTypeTrendsAnalysisSettings()
    {
      InitializeDefaultValues();
    }

    public EventTypeTrendsAnalysisSettings(Translator translator = null) : base(translator)
    {
      InitializeDefaultValues();
    }

    public EventTypeTrendsAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
    {
      // Defaults are set first so that keys present in parameters override them and absent keys
      // keep them.
      InitializeDefaultValues();
      InitializeParameters(parameters, forDefaultSettings);
    }

    public EventTypeTrendsAnalysisSettings(VariationAnalysisSettings copyFrom)
      : base(copyFrom) { }

    protected EventTypeTrendsAnalysisSettings(SerializationInfo info, StreamingContext context)
      : base(info, context) { }

    /// <summary>
    /// Base defaults run first and are then overridden. The method is sealed, so a derived class
    /// cannot change what these constructors call.
    /// </summary>
    protected sealed override void InitializeDefaultValues()
    {
      base.InitializeDefaultValues();
      MaximumCount = 1000;
      ShowAll = false;
      TrendPeriodLevel = TimeGroup.TrendPeriodLevel.Month;
    }

    protected override string GetAnalysisName()
    {
      // Only EventTypeTrends has a name; any other AnalysisType yields an empty string.
      switch (AnalysisType)
      {
        case AnalysisType.EventTypeTrends:
          return "Event Type Analysis - Trends";
        default:
          return "";
      }
    }

    protected override AnalysisType GetDefaultAnalysisType()
    {
      return AnalysisType.EventTypeTrends;
    }

    public override int GetDefaultMaximumCount()
    {
      return 1000;
    }

    protected override string GetDefaultSheetName()
    {
      return "Event Type - Trends";
    }
  }
}
