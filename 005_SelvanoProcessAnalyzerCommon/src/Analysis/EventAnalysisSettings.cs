/*
 * Keeps the settings for an event-listing analysis as string parameters on the base settings, and
 * exposes attribute selections and output flags as typed properties. The constructors apply a
 * default row limit of 1000. The parameter-list constructor then applies the supplied values on
 * top. ApplyIdMapping remaps the selected event attribute ids, and ValidateFor resets a selection
 * that names attributes the model lacks. CreateEmptyAnalysis builds the result as row data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
  [Serializable]
  public class EventAnalysisSettings : AnalysisSettings
  {
    public IEnumerable<long> SelectedEventAttributes
    {
      get => GetSelectedIds("SelectedEventAttributes", "");
      set => SetSelectedIds("SelectedEventAttributes", value);
    }

    public IEnumerable<long> SelectedCaseAttributes
    {
      get => GetSelectedIds("SelectedCaseAttributes", "");
      set => SetSelectedIds("SelectedCaseAttributes", value);
    }

    public bool IncludeEventIds
    {
      // Stored as bool.ToString(), that is "True" or "False", and parsed back by
      // GetParameterValueAsBool.
      get => this.GetParameterValueAsBool((nameof(IncludeEventIds)));
      set => this[nameof(IncludeEventIds)] = value.ToString();
    }

    public bool UseIdsInsteadOfNames
    {
      get => this.GetParameterValueAsBool((nameof(UseIdsInsteadOfNames)));
      set => this[nameof(UseIdsInsteadOfNames)] = value.ToString();
    }

    public bool UseMillisecondsSince1970DateTimeFormatting
    {
      get => this.GetParameterValueAsBool((nameof(UseMillisecondsSince1970DateTimeFormatting)));
      set => this[nameof(UseMillisecondsSince1970DateTimeFormatting)] = value.ToString();
    }


    /// <summary>
    /// The property name differs from its storage key "DisableFaultPoint", so existing parameter
    /// lists must use that key.
    /// </summary>
    public bool DisableMemoryFaultPointGeneration
    {
      get => this.GetParameterValueAsBool("DisableFaultPoint");
      set => this["DisableFaultPoint"] = value.ToString();
    }
    

    public EventAnalysisSettings()
    {
      InitializeDefaultValues();
    }

    public EventAnalysisSettings(Translator translator) : base(translator)
    {
      InitializeDefaultValues();
    }

    /// <summary>
    /// Defaults are set before the supplied parameters, so a supplied value for the same key is
    /// applied last.
    /// </summary>
    public EventAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
    {
      InitializeDefaultValues();
      InitializeParameters(parameters, forDefaultSettings);
    }

    /// <summary>
    /// Does not call InitializeDefaultValues; the values come from copyFrom through the base
    /// constructor.
    /// </summary>
    public EventAnalysisSettings(AnalysisSettings copyFrom) : base(copyFrom)
    {
    }

    protected EventAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    /// Runs after the base defaults so that 1000 replaces the base MaximumCount.
    /// </summary>
    protected sealed override void InitializeDefaultValues()
    {
      base.InitializeDefaultValues();

      MaximumCount = 1000;
    }

    protected override AnalysisType GetDefaultAnalysisType()
    {
      return AnalysisType.Events;
    }
    
    protected override string GetAnalysisName()
    {
      return "Events";
    }

    /// <summary>
    /// Kept equal to the MaximumCount set in InitializeDefaultValues.
    /// </summary>
    public override int GetDefaultMaximumCount()
    {
      return 1000;
    }

    public override void ApplyIdMapping(IdMapper idMapper)
    {
      base.ApplyIdMapping(idMapper);

      if (SelectedEventAttributes != null)
      {
        // An id with no target becomes 0; for example, {5, 7} where only 5 maps to 12 becomes {12,
        // 0}. Case attribute ids are not remapped here.
        SelectedEventAttributes = SelectedEventAttributes.Select(item => idMapper.GetTargetEventAttributes(item) ?? 0);
      }
    }

    protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
    {
      return new AnalysisRowData(core, Translator, AnalysisType, null, this, childAnalyses);
    }

    public override void ValidateFor(Model model, ModelViewId ids, ObjectCache cache)
    {
      base.ValidateFor(model, ids, cache);

      if (SelectedCaseAttributes != null && SelectedCaseAttributes.Any())
      {
        var attributes = ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.Case).Keys.ToArray();
        // All-or-nothing: with selection {3, 9} and model attributes {3, 4}, the whole selection
        // is replaced, not just 9.
        if (!SelectedCaseAttributes.All(item => attributes.Contains(item)))
        {
          SelectedCaseAttributes = GetSelectedIds("");
        }
      }
      
      if (SelectedEventAttributes != null && SelectedEventAttributes.Any())
      {
        var attributes = ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.Event).Keys.ToArray();
        if (!SelectedEventAttributes.All(item => attributes.Contains(item)))
        {
          SelectedEventAttributes = GetSelectedIds("");
        }
      }
    }
  }
}
