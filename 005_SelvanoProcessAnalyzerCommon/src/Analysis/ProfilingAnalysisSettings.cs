using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Settings for a ProfilingAnalysis object
    /// </summary>
    [Serializable()]
    public class ProfilingAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Gets or sets the selected attribute type for this analysis. Throws an exception if 
        /// the provided 'SelectedAttributeType' is not a valid integer value
        /// </summary>    
        public long SelectedAttributeTypeId
        {
            get
            {
                // Throws if the stored value is not a valid integer, as stated in the summary
                // above.
                return Functions.GetParameterValueAs64bit(this, "SelectedAttributeType", 0);
            }
            set
            {
                this["SelectedAttributeType"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        
        /// <summary>
        /// Get or set the ExtraAttributeType for this analysis. Falls back to the attribute value 
        /// of SelectedAttributeTypeId for reverse compatibility (client may provide either value
        /// depending on the version).
        /// </summary>
        public ExtraAttributeType AttributeType
        {
            get
            {
                // The explicit key wins. When it is absent, the type is derived from the selected
                // attribute for clients that do not send it.
                if (ContainsKey("ExtraAttributeType")) 
                {
                    // PROC-1105 uses ExtraAttributeType, but mind the reverse compatibility - PROC-2677
                    return (ExtraAttributeType)long.Parse(this["ExtraAttributeType"]);
                }

                var typeId = SelectedAttributeTypeId;
                // With no attribute selected, the type defaults to case attribute.
                if (typeId == 0)
                {
                    return ExtraAttributeType.CaseAttribute;
                }

                // Query the attributetype from the webservice cache instead of always 
                // assuming an event attribute - PROC-1105
                return ObjectCache.Instance.GetAttributeType(ModelViewId, typeId);
            }
            set
            {
                this["ExtraAttributeType"] = ((int)value).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Get or set whether values for this profiling analysis must be formatted as strings. Enabled by 
        /// default (reverse compatibility).
        /// </summary>
        public bool FormatValuesAsText
        {
            get
            {
                // PROC-1345: Default to *true*, ProfilingChart calls the constructor of this type directly
                // and thus always sets the right parameter false/0, while the TabularView uses the constructor
                // that takes parameter dictionary which may not contain an entry for this settings
                return Functions.GetParameterValue<bool>(this, "FormatValuesAsText", true);
            }
            set
            {
                this["FormatValuesAsText"] = value.ToString();
            }
        }
        
        public ProfilingAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        public ProfilingAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }

        public ProfilingAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            InitializeDefaultValues();

            InitializeParameters(parameters, forDefaultSettings);
        }

        public ProfilingAnalysisSettings(ProfilingAnalysisSettings copyFrom)
            : base(copyFrom)
        {
        }

        protected ProfilingAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();

            // Matches GetDefaultMaximumCount.
            MaximumCount = 100;           // Maximum count for parameters in case this is the default settings
        }

        protected override string GetAnalysisName()
        {
            if (AttributeType != ExtraAttributeType.CaseAttribute) 
            {
                return "Profiling Analysis - Events - Chart";
            }

            return "Profiling Analysis - Cases - Chart";
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Profiling;
        }

        public override int GetDefaultMaximumCount()
        {
            return 100;
        }
        
        public override void ApplyIdMapping(IdMapper idMapper)
        {
            base.ApplyIdMapping(idMapper);

            var attributeId = SelectedAttributeTypeId;
            // 0 means no selection and is not mapped. An unresolved id becomes 0.
            if (attributeId != 0)
            {
                SelectedAttributeTypeId = idMapper.GetTargetAttributes(attributeId).GetValueOrDefault();
            }
        }

        protected override GenericAnalysis CreateEmptyAnalysis(Core.ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {

            return new ProfilingAnalysis(core, Translator, this, childAnalyses);
        }

        protected override string GetDefaultSheetName()
        {
            if (AttributeType != ExtraAttributeType.CaseAttribute)
            {
                return "Profiling - Events - Chart";
            }
            return "Profiling - Cases - Chart";
        }

        public override void ValidateFor(Model model, ModelViewId ids, ObjectCache cache)
        {
            base.ValidateFor(model, ids, cache);

            // Checks the id against the names of the matching attribute kind, case or event. An
            // attribute missing from the model clears the selection.
            if (SelectedAttributeTypeId != 0 && !((AttributeType == ExtraAttributeType.CaseAttribute ? ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.CaseAttribute).Keys.ToArray() : ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.EventAttribute).Keys.ToArray()).Contains(SelectedAttributeTypeId)))
            {
                SelectedAttributeTypeId = 0;
            }
        }
    }
}
