/*
 * Stores duration-analysis options as string entries in the inherited settings dictionary and
 * turns them into typed values on each read. GroupBy and Granularity share the single
 * "Granularity" entry, converted both ways through TimeGroup. MaximumDuration keeps its default of
 * 100 by deleting its entry rather than storing it. Constructors that build fresh settings apply
 * defaults before any supplied parameters, and CreateEmptyAnalysis hands this object to a new
 * DurationAnalysis.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Settings class for duration analysis
    /// </summary>
    [Serializable()]
    public class DurationAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Has no storage of its own: a GroupBy value is turned into a granularity and back, so
        /// reading it after setting it yields whatever TimeGroup maps that granularity to.
        /// </summary>
        public TimeGroup.GroupByType GroupBy
        {
            get
            {
                return TimeGroup.GetGroupByType(this.Granularity);
            }
            set
            {
                this.Granularity = TimeGroup.GetGranularity(value);
            }
        }

        public int Granularity
        {
            get
            {
                // Falls back to 86400 when nothing is stored.
                return Functions.GetParameterValue<int>(this, "Granularity", 24 * 3600);
            }
            set
            {
                this["Granularity"] = value.ToString();
            }
        }

        public long MaximumDuration
        {
            get
            {
                return Functions.GetParameterValue<long>(this, "MaximumDuration", 100);
            }
            set
            {
                // Writing the default removes the key, so the getter's fallback supplies 100 again
                // and no redundant entry is kept.
                if (value == 100)
                {
                    Remove("MaximumDuration");
                }
                else
                {
                    this["MaximumDuration"] = value.ToString();
                }
            }
        }
   
        /// <summary>
        /// Flag whether this analysis has a maximum duration value set.
        /// </summary>
        public bool HasMaximumDuration
        {
            get
            {
                // True unless the stored value is long.MaxValue, so the default of 100 counts as
                // set.
                return MaximumDuration != long.MaxValue;
            }
        }


        public DurationAnalysisSettings() : base()
        {
            InitializeDefaultValues();
        }

        public DurationAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }

        public DurationAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            InitializeDefaultValues();

            // Parameters are applied after the defaults so that supplied entries overwrite them.
            InitializeParameters(parameters, forDefaultSettings);
        }
        
        public DurationAnalysisSettings(DurationAnalysisSettings copyFrom)
            : base(copyFrom)
        {
        }

        protected DurationAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();
        }

        protected override string GetAnalysisName()
        {
            return "Duration Analysis - Chart";
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Duration;
        }

        protected override string GetDefaultSheetName()
        {
            return "Duration - Chart";
        }

        protected override GenericAnalysis CreateEmptyAnalysis(Core.ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            return new DurationAnalysis(core, Translator, this, childAnalyses);
        }
    }
}
