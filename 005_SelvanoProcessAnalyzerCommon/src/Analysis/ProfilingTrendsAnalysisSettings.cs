/*
 * Reads and writes trend options kept as strings in a string-keyed dictionary. The static
 * extension methods parse each key and fall back to a default when the value is missing or not
 * recognised. The settings class exposes them as typed properties whose getters call those
 * extensions and whose setters write the string form under the same keys. Its constructors set
 * defaults first and then apply any given parameters. ValidateFor clears selected timestamp ids
 * that no longer exist in the chosen view.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using static Selvano.Utils.TimeGroup;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
  public static class TrendAnalysisSettings
  {
    public static TrendPeriodLevel GetTrendPeriodLevel(this IDictionary<string, string> properties)
    {
      var trendType = properties.GetParameterValue("TrendPeriodLevel", TrendPeriodLevel.Monthly.ToString(), true);
      // Enum.IsDefined with a string matches exact member names only, so a missing value,
      // different casing or a numeric string all fall back to Monthly.
      return Enum.IsDefined(typeof(TrendPeriodLevel), trendType) ?
        (TrendPeriodLevel)Enum.Parse(typeof(TrendPeriodLevel), trendType) : TrendPeriodLevel.Monthly;
    }

    public static int GetTrendMaximumCount(this IDictionary<string, string> properties)
    {
      var trendCountLevel = properties.GetParameterValue("TrendMaximumCount", 900, true);
      // Caps the count at 900, so a stored 1500 reads back as 900. Smaller values, including zero
      // and negative ones, are returned unchanged.
      return trendCountLevel > 900 ? 900 : trendCountLevel;
    }

    public static string GetTrendStartTime(this IDictionary<string, string> properties)
    {
      // The default is the local current date in yyyy-MM-dd form and is computed on every read, so
      // an unset start time moves forward each day.
      return properties.GetParameterValue("TrendStartTime", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), true);
    }

    public static TrendTimeStampType GetTrendCaseTimeStampType(this IDictionary<string, string> properties)
    {
      var trendCaseTimeStampType = properties.GetParameterValue("TrendCaseTimeStampType", TrendTimeStampType.DefaultTimeStampAttribute.ToString(), true);
      // Uses the same exact-name check as the period level, falling back to
      // DefaultTimeStampAttribute.
      return Enum.IsDefined(typeof(TrendTimeStampType), trendCaseTimeStampType) ?
        (TrendTimeStampType)Enum.Parse(typeof(TrendTimeStampType), trendCaseTimeStampType) : TrendTimeStampType.DefaultTimeStampAttribute;
    }

    public static long? GetTrendSelectedTimeStampAttributeId(this IDictionary<string, string> properties)
    {
      return properties.GetNullableParameterValue<long>("TrendSelectedTimeStampAttribute");
    }

    public static long? GetTrendSelectedTimeStampEventTypeId(this IDictionary<string, string> properties)
    {
      return properties.GetNullableParameterValue<long>("TrendSelectedTimeStampEventType");
    }
  }

  [Serializable]
  public class ProfilingTrendsAnalysisSettings : ProfilingAnalysisSettings
  {
    public TrendPeriodLevel TrendPeriodLevel
    {
      get { return TrendAnalysisSettings.GetTrendPeriodLevel(this); }
      set { this["TrendPeriodLevel"] = value.ToString(); }
    }

    public int TrendMaximumCount
    {
      get { return TrendAnalysisSettings.GetTrendMaximumCount(this); }
      // Writes with the invariant culture so the value parses back the same way whatever the
      // machine's locale.
      set { this["TrendMaximumCount"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public string TrendStartTime
    {
      get { return TrendAnalysisSettings.GetTrendStartTime(this); }
      set { this["TrendStartTime"] = value.ToString(CultureInfo.InvariantCulture); }
    }

    public TrendTimeStampType TrendCaseTimeStampType
    {
      get { return TrendAnalysisSettings.GetTrendCaseTimeStampType(this); }
      set { this["TrendCaseTimeStampType"] = value.ToString(); }
    }

    public long? TrendSelectedTimeStampAttributeId
    {
      get { return TrendAnalysisSettings.GetTrendSelectedTimeStampAttributeId(this); }
      set
      {
        // A null removes the key rather than storing an empty string, so the getter goes back to
        // its absent-value result.
        if (value.HasValue) this["TrendSelectedTimeStampAttribute"] = value.ToString();
        else Remove("TrendSelectedTimeStampAttribute");
      }
    }

    public long? TrendSelectedTimeStampEventTypeId
    {
      get { return TrendAnalysisSettings.GetTrendSelectedTimeStampEventTypeId(this); }
      set
      {
        if (value.HasValue) this["TrendSelectedTimeStampEventType"] = value.ToString();
        else Remove("TrendSelectedTimeStampEventType");
      }
    }

    public ProfilingTrendsAnalysisSettings()
      : base()
    {
      this.InitializeDefaultValues();
    }

    public ProfilingTrendsAnalysisSettings(Translator translator = null)
      : base(translator)
    {
      this.InitializeDefaultValues();
    }

    public ProfilingTrendsAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters,
      bool forDefaultSettings = false)
    {
      // Defaults are written first so that any keys present in parameters then replace them.
      this.InitializeDefaultValues();
      this.InitializeParameters(parameters, forDefaultSettings);
    }

    /// <summary>
    /// Does not call InitializeDefaultValues, so the trend period level is set only if the base
    /// copy supplies it.
    /// </summary>
    public ProfilingTrendsAnalysisSettings(VariationAnalysisSettings copyFrom) : base(copyFrom, false) { }

    protected ProfilingTrendsAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context) { }

    protected sealed override void InitializeDefaultValues()
    {
      // Base defaults run first; Monthly then sets the period level key on top of them.
      base.InitializeDefaultValues();
      this.TrendPeriodLevel = TrendPeriodLevel.Monthly;
    }

    protected override string GetAnalysisName()
    {
      // Any attribute type other than Case is named as Events, and an analysis type other than
      // ProfilingTrends gets an empty name.
      if (AnalysisType == Analysis.AnalysisType.ProfilingTrends)
      {
        if (AttributeType != ExtraAttributeType.Case)
        {
          return "Profiling Analysis - Events - Trends";
        }
        else
        {
          return "Profiling Analysis - Cases - Trends";
        }
      }
      else
      {
        return "";
      }
    }

    protected override AnalysisType GetDefaultAnalysisType()
    {
      return AnalysisType.ProfilingTrends;
    }

    protected override string GetDefaultSheetName()
    {
      if (AttributeType != ExtraAttributeType.Case)
      {
        return "Profiling - Events - Trends";
      }
      else
      {
        return "Profiling - Cases - Trends";
      }
    }
    
    public override void ValidateFor(Model model, ModelViewId viewId, ObjectCache cache)
    {
      base.ValidateFor(model, viewId, cache);
      // The id is checked against the case attribute names of the view from ObjectCache.Instance;
      // a zero id is left as it is.
      if (this.TrendSelectedTimeStampAttributeId != null && this.TrendSelectedTimeStampAttributeId != 0
        && !ObjectCache.Instance.GetAttributeNames(viewId, ExtraAttributeType.Case).Keys.ToArray().Contains(this.TrendSelectedTimeStampAttributeId ?? 0))
      {
        // Clearing a stale id also resets the timestamp type, so the analysis goes back to the
        // default timestamp attribute.
        this.TrendSelectedTimeStampAttributeId = null;
        this.TrendCaseTimeStampType = TrendTimeStampType.DefaultTimeStampAttribute;
      }

      // Checked on its own, separately from the attribute check above, so a stale event type id
      // also resets the timestamp type to the default.
      if (this.TrendSelectedTimeStampEventTypeId != null && this.TrendSelectedTimeStampEventTypeId != 0
        && !ObjectCache.Instance.GetActivityNames(viewId).Keys.ToArray().Contains(this.TrendSelectedTimeStampEventTypeId ?? 0))
      {
        this.TrendSelectedTimeStampEventTypeId = null;
        this.TrendCaseTimeStampType = TrendTimeStampType.DefaultTimeStampAttribute;
      }
    }
  }
}
