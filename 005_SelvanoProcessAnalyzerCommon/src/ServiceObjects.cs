/*
 * Plain data types with public fields and no behaviour, in two families: objects with a numeric Id
 * and an optional ModelId (activities, models, views), and analysis results identified by a Guid.
 * Models and views share the project, audit and count fields of ServiceGenericModel. Analyses nest
 * through ChildAnalyses and are specialised into row-data, graph, path and ETL results. Graph
 * results carry activities and transitions, and many of their Comparison fields hold pairs of
 * values as tuples.
 */
using System;
using System.Collections.Generic;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common;

/// <summary>
/// Id always has a value; ModelId is nullable, so an object may carry no model at all.
/// </summary>
public class ServiceBaseObject
{
    public long Id;
    public long? ModelId;
}

/// <summary>
/// Per-activity figures such as counts, start counts, costs and relative start, each with unique
/// variants and a Comparison tuple holding a pair of values.
/// </summary>
public class ServiceActivity : ServiceBaseObject
{
    public double CaseCost;
    public Tuple<double, double> ComparisonCost;
    public Tuple<int, int> ComparisonCount;
    public Tuple<double, double> ComparisonCountPercentage;
    public Tuple<double, double> ComparisonUniqueCost;
    public Tuple<int, int> ComparisonUniqueCount;
    public Tuple<double, double> ComparisonUniqueCountPercentage;
    public int Count;
    public double EventCost;
    public string Name;
    public string PathIdentifier;
    public string PathString;
    public double RelativeStart;
    public int StartCount;
    public double StdDeviationRelativeStart;
    public double UniqueCaseCost;
    public int UniqueCount;
    public double UniqueEventCost;
}

/// <summary>
/// Fields shared by models and views: project membership, who created, modified or deleted the
/// object and when, and object counts. NCases, NEvents and the other nullable counts may be absent,
/// while NAnalyses, NModels and NViews always have a value.
/// </summary>
public class ServiceGenericModel : ServiceBaseObject
{
    public int CreatedByUserId;
    public DateTime CreatedDate;
    public long? DefaultViewId;
    public int? DeletedByUserId;
    public DateTime? DeletedDate;
    public string Description;
    public int LastModifiedByUserId;
    public DateTime LastModifiedDate;
    public long NAnalyses;
    public long? NCaseAttributes;
    public long? NCases;
    public long? NEventAttributes;
    public long? NEventTypes;
    public long? NEvents;
    public long NModels;
    public long NViews;
    public string Name;
    public long? ParentProjectId;
    public long ProjectId;
}

/// <summary>
/// Adds configuration text, flags and a type kept as integers, import details, and an optional
/// replacing model given both as a string and as a nullable id.
/// </summary>
public class ServiceModel : ServiceGenericModel
{
    public string ConfigurationJson;
    public int Flags;
    public int IntType;
    public int? LastImportByUserId;
    public DateTime? LastImportDate;
    public string ReplacedByModel;
    public long? ReplacedByModelId;
}

/// <summary>
/// Adds filtering state (RulesJson, NFilterRules, AreFiltersUpToDate), recalculation details, a
/// publish mode and a nullable ParentId next to the inherited ParentProjectId.
/// </summary>
public class ServiceView : ServiceGenericModel
{
    public bool AreFiltersUpToDate;
    public long CaseSampleSize;
    public int Flags;
    public int IntRecalculationMode;
    public DateTime? LastRecalculationDate;
    public int NFilterRules;
    public long? ParentId;
    public PublishMode PublishMode;
    public string RulesJson;
}

public class ServiceInputParameter
{
    public string Description;
    public long? Id;
    public int IntFlags;
    public int IntType;
    public string Name;
    public long? ScriptId;
}

/// <summary>
/// Root of the analysis results; it does not derive from ServiceBaseObject, its Id is a Guid, and
/// ChildAnalyses lets results nest to any depth.
/// </summary>
public class ServiceGenericAnalysis
{
    public ServiceGenericAnalysis[] ChildAnalyses;
    /// <summary>
    /// The nullable annotation marks that a result may carry no compared case counts.
    /// </summary>
    public Tuple<long, long>? ComparedCaseCounts;
    public Guid Id;
    public ServiceModel ModelInformation;
    public ObjectCounts ObjectCounts;
    public Dictionary<string, string> Parameters;
    public Analysis.AnalysisType Type;
}

public class ServiceAnalysisRowData : ServiceGenericAnalysis
{
    public SimpleDataTable Contents;
}

/// <summary>
/// A graph result: its activities plus transitions that carry FromId and ToId together with counts
/// for both ends.
/// </summary>
public class ServiceGraphAnalysis : ServiceGenericAnalysis
{
    public ServiceActivity[] ActivitiesByStartCount;
    public ServiceTransition[] Transitions;
}

public class ServiceTransition
{
    public double CaseCost;
    public Tuple<double, double> ComparisonDuration;
    public Tuple<double, double> ComparisonMedianDuration;
    public Tuple<double, double> ComparisonTotalCost;
    public Tuple<int, int> ComparisonTotalCount;
    public Tuple<double, double> ComparisonTotalCountPercentage;
    public Tuple<double, double> ComparisonUniqueCost;
    public Tuple<int, int> ComparisonUniqueCount;
    public Tuple<double, double> ComparisonUniqueCountPercentage;
    public Tuple<double, double> ComparisonUniqueDuration;
    public Tuple<double, double> ComparisonUniqueMedianDuration;
    public Tuple<double, double> ComparisonUniqueWeightedDuration;
    public Tuple<double, double> ComparisonWeightedDuration;
    public double Duration;
    public double DurationStdDeviation;
    public double EventCost;
    public double FromEventCost;
    public long FromId;
    public int FromTotalCount;
    public int IntFlags;
    public double MedianDuration;
    public int Occurrence;
    public double ToEventCost;
    public long ToId;
    public int ToTotalCount;
    public double? TotalCost;
    public int TotalCount;
    public double? UniqueCost;
    public int UniqueCount;
    public double UniqueDuration;
    public double UniqueMedianDuration;
    public double UniqueWeightedDuration;
    public double Usage;
    public double WeightedDuration;
}

/// <summary>
/// A graph result that also names one ServiceActivity as its RootActivity.
/// </summary>
public class ServicePathAnalysis : ServiceGraphAnalysis
{
    public ServiceActivity RootActivity;
}

/// <summary>
/// Result of running a script: optional start time, end time and duration, result entries,
/// per-stream results and the error kept in RunTimePasqlError.
/// </summary>
public class ServiceEtlAnalysis : ServiceGenericAnalysis
{
    public double? Duration;
    public DateTime? EndTime;
    public Dictionary<string, string> Result;
    public ServiceSandboxError RunTimePasqlError;
    public string Script;
    public DateTime? StartTime;
    public StreamResult[] StreamResults;
}

public class ServiceSandboxError
{
    public ErrorContext ErrorContext;
    public string EtlStackTrace;
    public long? ScriptId;
    public string SqlErrorDetails;
}

/// <summary>
/// Adds no members; it only gives row-data results of this kind their own type.
/// </summary>
public class ServiceScriptLogReportAnalysis : ServiceAnalysisRowData
{
}
