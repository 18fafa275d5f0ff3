/*
 * Gives the user rights table its analysis type and settings type. The constructors hand
 * parameters, passed through Functions.GetSafeParameters, to the base row-data analysis.
 * CreateParameterContainer supplies UserRightsAnalysisSettings for them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// The user rights table: the roles and permissions of the users in the projects (and models);
    /// Core.Sql.UserRightAnalysis fills it.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class UserRightAnalysis : AnalysisRowData
    {
        public UserRightAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.UserPermissions, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        public UserRightAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // A null source gives default settings with the default translator. Otherwise the
            // given pairs fill a new UserRightsAnalysisSettings.
            return copyFrom != null ? new UserRightsAnalysisSettings(copyFrom) : new UserRightsAnalysisSettings(Translator.GetDefaultTranslator());
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // Same core, translator and parameters; the base ShallowCopyFrom then copies from this
            // object.
            var ret = new UserRightAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
