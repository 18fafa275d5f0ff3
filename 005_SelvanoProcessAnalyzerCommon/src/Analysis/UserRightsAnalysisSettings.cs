/*
 * Settings for the user rights analysis, kept as a string parameter dictionary inherited from
 * AnalysisSettings. Its type defaults to UserPermissions, its empty analysis is a plain
 * AnalysisRowData, and three boolean switches each read and write their own parameter key, reading
 * false when the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [Serializable]
    public class UserRightsAnalysisSettings : AnalysisSettings
    {
        public UserRightsAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        public UserRightsAnalysisSettings(Translator translator) : base(translator)
        {
            InitializeDefaultValues();
        }

        public UserRightsAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            InitializeDefaultValues();
            // Defaults are set before the supplied parameters are applied, so a supplied key is
            // applied after its default.
            InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Unlike the constructors above, this one and the deserialization constructor do not call
        /// InitializeDefaultValues, so values come only from the source.
        /// </summary>
        public UserRightsAnalysisSettings(AnalysisSettings copyFrom) : base(copyFrom)
        {
        }

        protected UserRightsAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Sealed and only defers to the base, so this type adds no defaults of its own and
        /// subclasses cannot add any through this hook.
        /// </summary>
        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.UserPermissions;
        }

        protected override string GetAnalysisName()
        {
            return "User Rights";
        }

        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            return new AnalysisRowData(core, Translator, AnalysisType, null, this, childAnalyses);
        }

        public bool ShowPermissions
        {
            get
            {
                return this.GetParameterValueAsBool("ShowPermissions", false);
            }

            set
            {
                // Written as "True" or "False" using the invariant culture.
                base["ShowPermissions"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public bool ShowModels
        {
            get
            {
                // The key is "ShowUserModels", not the property name; the key string is what ends
                // up in the stored parameters.
                return this.GetParameterValueAsBool("ShowUserModels", false);
            }

            set
            {
                base["ShowUserModels"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public bool ShowDetails
        {
            get
            {
                // The key is "ShowUserDetails", not the property name.
                return this.GetParameterValueAsBool("ShowUserDetails", false);
            }

            set
            {
                base["ShowUserDetails"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
