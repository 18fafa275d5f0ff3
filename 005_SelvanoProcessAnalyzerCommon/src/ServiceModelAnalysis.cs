/*
 * Bundles a model analysis result: arrays of models, projects, scripts, users and integration
 * tables, id-name pairs, and one view.
 */
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceModelAnalysis : ServiceGenericAnalysis
    {
        public ServiceIntegrationTable[] IntagrationTables;
        public ObjectIdName[] ModelNames;
        public ServiceModel[] Models;
        public ObjectIdName[] ProjectNames;
        public ServiceProject[] Projects;
        public ServiceScript[] Scripts;
        public ServiceUser[] Users;
        public ServiceView View;
    }
}
