/*
 * Represents one case as a row of case analysis: read from a SQL result, serialized through its
 * data-contract members, and written into a SimpleDataTable. CreateFromDatabase reads the fixed
 * columns by position and treats each remaining column as a base extra attribute, the variation
 * path or a per-activity count. InitializeDataTable derives activity and attribute column names
 * from the object's own lists. WriteRow emits values in the matching order, adding the optional
 * duration, start, end and variation columns chosen by CaseAnalysisSettings. GetActivityString
 * turns a path of ids into a path of activity names.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
  [DataContract(Namespace = Constants.DataContractNamespace)]
  public class CaseObject : BaseObject, IFilterableRowDataObject
  {
    [DataMember]
    public string Name { get; private set; }
    [DataMember]
    public DateTime? StartTime { get; private set; }
    [DataMember]
    public DateTime? EndTime { get; private set; }
    [DataMember]
    public double Duration { get; private set; }
    [DataMember]
    public int ActivityCount { get; private set; }
    [DataMember]
    public int UniqueActivityCount { get; private set; }
    [DataMember]
    public long VariationId { get; private set; }
    [DataMember]
    public double EventCost { get; private set; }
    /// <summary>
    /// Not a DataMember, so data-contract serialization leaves it out; it holds the long passed to
    /// the constructor, boxed.
    /// </summary>
    public object Order { get; private set; }
    [DataMember]
    public List<ActivityCount> ActivityCounts { get; private set; }
    [DataMember]
    public string VariationPath { get; private set; }

    private CaseObject(long id, string name, DateTime? startTime, DateTime? endTime, double duration, int visibleActivityCount,
      int visibleUniqueActivityCount, long variationId, double eventCost, long order)
      : base(0, id)
    {
      Name = name;
      StartTime = startTime;
      EndTime = endTime;
      Duration = duration;
      ActivityCount = visibleActivityCount;
      UniqueActivityCount = visibleUniqueActivityCount;
      VariationId = variationId;
      EventCost = eventCost;
      Order = order;
    }

    /// <summary>
    /// Returns null when the reader has no further row. Fixed fields are read by position in the
    /// order id, name, start, end, duration, visible activity count, visible unique activity count,
    /// variation id, event cost, order, so the query must select them in that order. Start and end
    /// stay null when the column is null.
    /// </summary>
    public static CaseObject CreateFromDatabase(SqlDataStackReader reader, ICollection<long> hiddenActivities)
    {
      if (!reader.Read()) return null;

      var result = new CaseObject(reader.GetInt64(), reader.GetString(), reader.GetNullableDateTime(), reader.GetNullableDateTime(), reader.GetDoubleDef(), reader.GetInt32(), reader.GetInt32(),
        reader.GetInt64Def(), reader.GetDoubleDef(), reader.GetInt64());

      result.ReadExtraAttributes(reader, hiddenActivities);

      return result;
    }

    /// <summary>
    /// Each column after the fixed ones must be recognized; the first unknown one aborts the read
    /// with ArgumentException.
    /// </summary>
    protected void ReadExtraAttributes(SqlDataStackReader reader, ICollection<long> hiddenActivities)
    {
      while (reader.HasUnreadFields)
      {
        if (!ReadExtraAttribute(reader, hiddenActivities))
        {
          throw new ArgumentException("Invalid column name for extra data column.");
        }
      }
    }

    /// <summary>
    /// Base attributes are tried first, then VAR_HASH_STRING, then activity-count column names;
    /// anything else returns false so that ReadExtraAttributes rejects it.
    /// </summary>
    protected bool ReadExtraAttribute(SqlDataStackReader reader, ICollection<long> hiddenActivities)
    {
      if (base.ReadExtraAttribute(reader)) return true;

      long activityId;
      var fieldName = reader.GetName();
      switch (fieldName)
      {
        case "VAR_HASH_STRING":
          VariationPath = VariationCore.ApplyHiddenIdsToPathString(reader.GetString(), hiddenActivities);
          return true;
        default:
          if (CoreObject.ActivityCount.TryGetActivityIdFromFieldName(fieldName, out activityId))
          {
            // The list is created lazily, so it stays null when the result has no activity-count
            // columns; WriteRow and InitializeDataTable test for that. Counts keep the order of
            // their columns.
            if (ActivityCounts == null) ActivityCounts = new List<ActivityCount>();
            ActivityCounts.Add(new ActivityCount(activityId, reader.GetInt32Def()));
            return true;
          }
          else return false;
      }
    }

    /// <summary>
    /// Write a row to data table, naming the activities of the variation path from the analysis' model.
    /// </summary>
    public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
    {
      var names = ObjectCache.Instance.GetActivityNames(analysis.Settings.ModelViewId);
      // Ids missing from the cached name map fall back to their numeric text, so 42 becomes "42".
      WriteRow(analysis, contents, ids => ids.Select(id => names.TryGetValue(id, out var name) ? name : id.ToString()));
    }

    /// <summary>
    /// Write a row to data table.
    /// </summary>
    public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents, Func<IEnumerable<long>, IEnumerable<string>> activityIdsToNamesConverter)
    {
      var settings = (CaseAnalysisSettings)analysis.Settings;

      // Values are positional and must match the table's columns: eight fixed values, then the
      // enabled duration units, start and end parts, variation id and path, activity counts and
      // extra attribute values.
      var values = new List<object> { Name, Id, StartTime, EndTime, Duration, ActivityCount, UniqueActivityCount, EventCost };

      // Duration is in days. A ten-millionth of a day is subtracted before rounding up, so exact
      // values do not round to the next unit: 1.0 day gives 86399.99136 seconds, which rounds up
      // to 86400 seconds and 1440 minutes. The month, quarter and year divisors are 365.25/12,
      // 365.25/4 and 365.25 days.
      var durationSeconds = (Duration - 0.0000001) * 60 * 60 * 24;
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Second) == CaseAnalysisSettings.ShowDurationsType.Second) values.Add(Math.Ceiling(durationSeconds));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Minute) == CaseAnalysisSettings.ShowDurationsType.Minute) values.Add(Math.Ceiling(durationSeconds / 60));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Hour) == CaseAnalysisSettings.ShowDurationsType.Hour) values.Add(Math.Ceiling(durationSeconds / 3600));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Day) == CaseAnalysisSettings.ShowDurationsType.Day) values.Add(Math.Ceiling(durationSeconds / 86400));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Week) == CaseAnalysisSettings.ShowDurationsType.Week) values.Add(Math.Ceiling(durationSeconds / 604800));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Month) == CaseAnalysisSettings.ShowDurationsType.Month) values.Add(Math.Ceiling(durationSeconds / 2629800));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Quarter) == CaseAnalysisSettings.ShowDurationsType.Quarter) values.Add(Math.Ceiling(durationSeconds / 7889400));
      if ((settings.ShowDurations & CaseAnalysisSettings.ShowDurationsType.Year) == CaseAnalysisSettings.ShowDurationsType.Year) values.Add(Math.Ceiling(durationSeconds / 31557600));

      // A missing start time gives "(blank)" for weekday and month and 0 for the year; end times
      // below follow the same rule.
      if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Weekday) == CaseAnalysisSettings.ShowStartsType.Weekday) values.Add(StartTime.HasValue ? analysis.Translator.GetWeekdayString(StartTime.Value) : "(blank)");
      if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Month) == CaseAnalysisSettings.ShowStartsType.Month) values.Add(StartTime.HasValue ? analysis.Translator.GetMonthString(StartTime.Value) : "(blank)");
      if ((settings.ShowStarts & CaseAnalysisSettings.ShowStartsType.Year) == CaseAnalysisSettings.ShowStartsType.Year) values.Add(StartTime.HasValue ? StartTime.Value.Year : 0);

      if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Weekday) == CaseAnalysisSettings.ShowEndsType.Weekday) values.Add(EndTime.HasValue ? analysis.Translator.GetWeekdayString(EndTime.Value) : "(blank)");
      if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Month) == CaseAnalysisSettings.ShowEndsType.Month) values.Add(EndTime.HasValue ? analysis.Translator.GetMonthString(EndTime.Value) : "(blank)");
      if ((settings.ShowEnds & CaseAnalysisSettings.ShowEndsType.Year) == CaseAnalysisSettings.ShowEndsType.Year) values.Add(EndTime.HasValue ? EndTime.Value.Year : 0);

      if (settings.ShowVariationIds) values.Add(VariationId);

      if (settings.ShowVariationPaths)
      {
        // Relies on VariationPath, which is set only when the result includes a VAR_HASH_STRING
        // column.
        var variationPath = GetActivityString(this.VariationPath, activityIdsToNamesConverter);
        values.Add(variationPath);
      }

      if (ActivityCounts != null) values.AddRange(ActivityCounts.Select(activityCount => (object)activityCount.Count));
      if (ExtraAttributes != null) values.AddRange(ExtraAttributes.Select(extraAttribute => extraAttribute.Value));

      contents.AddRow(values.ToArray());
    }

    /// <summary>
    /// Column names come from this object's own ActivityCounts and ExtraAttributes, so the row used
    /// here must have the same extra columns as the rows written later. The converter is called
    /// once per activity id and its first name is used. dimensionColumns stays empty, so the list
    /// holds activity names followed by attribute names. The analysis must be a CaseAnalysis, or
    /// the cast throws.
    /// </summary>
    public SimpleDataTable InitializeDataTable(AnalysisRowData analysis, SqlQueryContext context, Func<long, string> extraAttributeTypeIdToNameConverter, Func<IEnumerable<long>, IEnumerable<string>> activityIdsToNamesConverter)
    {
      var dimensionColumns = new List<string>();

      var activityNames = new List<string>();
      if (ActivityCounts != null)
      {
        foreach (var activityCount in ActivityCounts)
        {
          activityNames.Add(activityIdsToNamesConverter(new long[] { activityCount.ActivityId }).First());
        }
      }

      var attributeNames = new List<string>();
      if (ExtraAttributes != null)
      {
        foreach (var extraAttribute in ExtraAttributes)
          attributeNames.Add(extraAttributeTypeIdToNameConverter(extraAttribute.AttributeTypeId));
      }

      return ((CaseAnalysis)analysis).InitializeDataTable(analysis, dimensionColumns.Concat(activityNames).Concat(attributeNames).ToList());
    }

    public static string GetActivityString(string pathString, Func<IEnumerable<long>, IEnumerable<string>> activityIdsToNamesConverter)
    {
      char[] splitChars = new char[] { '.', '.' };
      // The first two and last two characters are dropped and the rest is split on dots with empty
      // parts removed. For "#.12..34.#" the ids are 12 and 34, and the result is "#.A..B.#", where
      // A and B are the converter's names. Non-numeric parts make Convert.ToInt64 throw
      // FormatException.
      var activityIds = pathString.Substring(2, pathString.Length - 4).Split(splitChars, StringSplitOptions.RemoveEmptyEntries).Select(x => Convert.ToInt64(x)).ToArray();
      var visibleActivityList = activityIdsToNamesConverter(activityIds);
      return String.Format("#.{0}.#", String.Join("..", visibleActivityList));
    }
  }
}
