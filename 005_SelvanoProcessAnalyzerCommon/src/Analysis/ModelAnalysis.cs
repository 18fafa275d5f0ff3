/*
 * Gathers models, projects, integration tables, scripts, users, a view and id/name lists into one
 * serializable analysis, and uses ModelAnalysisSettings flags to decide which parts to load. The
 * database constructor branches on whether a project id is given: without one it loads
 * server-wide, and with one it scopes models, tables and projects to that project. A settings-only
 * constructor builds an empty analysis, which MakeShallowCopy fills through ShallowCopyFrom. A
 * third constructor rebuilds the analysis from a service-client object. Settings is read through
 * Parameters, so Parameters must be assigned before any flag is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Functions = Selvano.Utils.Functions;
using SqlDatabaseOperation = Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperation;
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Model analysis object.
    /// No SQL data set table object defined. Finally this object is serialized to JSON.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ModelAnalysis : GenericAnalysis
    {
        /// <summary>
        /// Definitions of every model
        /// </summary>
        [DataMember]
        public IEnumerable<Model> Models { get; private set; }

        /// <summary>
        /// Definitions of every project
        /// </summary>
        [DataMember]
        public IEnumerable<Project> Projects { get; private set; }

        /// <summary>
        /// Definitions of every data table.
        /// Null if data tables are not included.
        /// Null if defined by <see cref="Parameters"/> but for some reason not requested (e.g. on HasData analysis).
        /// </summary>
        [DataMember]
        public IEnumerable<IntegrationTable> IntagrationTables { get; private set; }

        /// <summary>
        /// Definitons of every script
        /// </summary>
        [DataMember]
        public IEnumerable<Script> Scripts { get; private set; }

        /// <summary>
        /// Definitions of every user, but not user credentials.
        /// </summary>
        [DataMember]
        public IEnumerable<User> Users { get; private set; }

        /// <summary>
        /// Definitions of every view.
        /// Null if <see cref="ModelViewId.ViewId"/> refers to an empty view.
        /// Null if user can't access the requested view.
        /// </summary>
        [DataMember]
        public View View { get; private set; }

        /// <summary>
        /// Every project name in according to use restrictions
        /// </summary>
        [DataMember]
        public IEnumerable<ObjectIdName> ProjectNames { get; private set; }

        /// <summary>
        /// Every model name in according to use restrictions
        /// </summary>
        [DataMember]
        public IEnumerable<ObjectIdName> ModelNames { get; private set; }

        /// <summary>
        /// <see cref="AnalysisSettings"/> object casted to <see cref="ModelAnalysisSettings"/>.
        /// </summary>
        public ModelAnalysisSettings Settings => Parameters as ModelAnalysisSettings;

        /// <summary>
        /// Create a model analysis object based on the server content and the given parameters.
        /// <paramref name="core"/> and <paramref name="operation"/> must have a connection for the same server.
        /// </summary>
        public ModelAnalysis(ICoreInterface core, SqlDatabaseOperation operation, ModelViewId ids, Translator translator, IDictionary<string, string> parameters)
            : base(core, translator, AnalysisType.Models)
        {
            // Must come first, because Settings casts Parameters and every flag check below reads
            // through it. CreateParameterContainer returns a ModelAnalysisSettings whether or not
            // parameters is null.
            Parameters = CreateParameterContainer(parameters);
            // The cast throws InvalidCastException if core is not a SqlCore. GetModels,
            // Integration and GetView below are all reached through this SqlCore.
            var sqlCore = (Selvano.ProcessAnalyzer.Common.Core.SqlCore)core;
            // A null project id means a server-wide listing; otherwise models, data tables and
            // projects are requested for that single project id.
            if (ids.ProjectId == null)
            {
                // ToList materializes the models once, so the ModelNames projection below
                // enumerates this list instead of calling GetModels again.
                Models = sqlCore.GetModels(parameters: Settings).ToList();
                if (Settings.IncludeDataTables)
                {
                    // When the core has no integration component, an empty sequence is stored
                    // instead of null, so requested tables serialize as an empty list. Logs are
                    // excluded by passing "IncludeLogs" as "False".
                    IntagrationTables = (sqlCore.Integration == null) ? Enumerable.Empty<IntegrationTable>()
                        : sqlCore.Integration.GetIntegrationTables(null, new Dictionary<string, string> { { "IncludeLogs", false.ToString() } });
                }
                if (Settings.IncludeProjects)
                {
                    Projects = sqlCore.GetProjects(parameters: Settings);
                }
                if (Settings.IncludeAllProjectNames)
                {
                    // If projects were already loaded, the names are projected from that list
                    // rather than queried again; otherwise operation.GetProjectNames supplies
                    // them.
                    ProjectNames = Settings.IncludeProjects ? Projects.Select(item => new ObjectIdName(item.Id, item.Name, item.Flags))
                        : operation.GetProjectNames();
                }
                if (Settings.IncludeAllModelNames)
                {
                    // This is a deferred Select over the materialized Models list, producing id,
                    // name and flags for each loaded model.
                    ModelNames = Models.Select(item => new ObjectIdName(item.Id, item.Name, item.Flags));
                }
            }
            else
            {
                // parameters2 is marked with the Project id type so that GetModels interprets the
                // single-element id array as a project id rather than model ids.
                var parameters2 = Functions.GetSafeParameters(Settings);
                GenericModel.SetIdTypeToParameters(GenericModel.IdType.Project, parameters2);
                Models = sqlCore.GetModels(new long[] { ids.ProjectId.Value }, parameters2).ToList();
                if (Settings.IncludeDataTables)
                {
                    // "ProjectIdUsed" is set to "True" alongside the project id array; the
                    // server-wide branch passes null and omits this key.
                    IntagrationTables = (sqlCore.Integration == null) ? Enumerable.Empty<IntegrationTable>()
                        : sqlCore.Integration.GetIntegrationTables(new[] { ids.ProjectId.Value }, new Dictionary<string, string> { { "IncludeLogs", false.ToString() }
                            , { "ProjectIdUsed", true.ToString() } });
                }
                if (Settings.IncludeProjects)
                {
                    Projects = sqlCore.GetProjects(new long[] { ids.ProjectId.Value }, Settings);
                }
                if (Settings.IncludeAllProjectNames)
                {
                    // Unlike the server-wide branch, project names here always come from
                    // operation.GetProjectNames, even when Projects was loaded.
                    ProjectNames = operation.GetProjectNames();
                }
                if (Settings.IncludeAllModelNames)
                {
                    // Model names come from the operation rather than from the project-filtered
                    // Models list loaded above.
                    ModelNames = operation.GetModelNames();
                }
            }
            // Scripts require the global EditScripts permission. Without it an empty sequence is
            // stored, not null; with it every script is requested via "GetAll" set to "True".
            if (Settings.IncludeScripts)
            {
                Scripts = sqlCore.SessionManager.UserHasGlobalPermission(PermissionType.EditScripts)
                    ? sqlCore.GetScripts(null, new Dictionary<string, string> { { "GetAll", true.ToString(CultureInfo.InvariantCulture) } })
                : Enumerable.Empty<Script>();
            }
            if (Settings.IncludeUsers)
            {
                Users = sqlCore.GetUserPublicData(operation, null);
            }
            // Both a null and a zero view id skip loading, leaving View null.
            if (Settings.ViewId != null && Settings.ViewId != default(long))
            {
                View vClientVersionCheck = null;
                try
                {
                    // This first fetch is a probe: an IncompatibleClientVersion fault is
                    // swallowed, leaving vClientVersionCheck null so View stays unset.
                    vClientVersionCheck = sqlCore.GetView(Settings.ViewId.Value, operation.Connection, operation.Transaction);
                }
                catch (Selvano.Utils.FaultException<IncompatibleClientVersion>) { }
                // The view is assigned only when the probe succeeded and the session has Filter
                // permission for the probed view's id; it is then fetched a second time on the
                // same connection and transaction.
                if (vClientVersionCheck != null
                    && core.SessionManager.UserHasPermissionForFilter(PermissionType.Filter, vClientVersionCheck.Id))
                {
                    View = sqlCore.GetView(Settings.ViewId.Value, operation.Connection, operation.Transaction);
                }
            }
        }

        /// <summary>
        /// Create a model analysis without any database info.
        /// </summary>
        public ModelAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters = null
            , IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.Models, parameters: CreateParameterContainer(parameters), childAnalyses: childAnalyses)
        { }

        /// <summary>
        /// Converts a service-client table into the common IntegrationTable by passing its fields
        /// through one to one, with null as the first constructor argument.
        /// </summary>
        static IntegrationTable CreateIntegrationTableFromServiceObject(Selvano.ProcessAnalyzer.Service.Client.ServiceReference.IntegrationTable table)
        {
            return new IntegrationTable(null, table.Id, table.ProjectId, table.Name, table.Description, table.Flags, table.CreatedDate, table.CreatedByUserId,
                table.LastModifiedDate, table.LastModifiedByUserId, table.LastImportDate, table.LastImportByUserId, table.Log, table.Columns, table.Imports,
                table.Rows);
        }

        /// <summary>
        /// Create a model analysis object from communication analysis object.
        /// No datatables, projects, models, users or view references.
        /// </summary>
        public ModelAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis)
        {
            // The cast throws if the service object is not a ModelAnalysis. Each list below is
            // converted only when present, so absent parts stay null.
            var m = (Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ModelAnalysis)analysis;
            if (m.Projects != null) Projects = m.Projects.Select(item => Project.CreateFromServiceObject(core, item)).ToList();
            // The names list is moved rather than converted, and the service object's field is
            // cleared so it no longer holds the reference; the same happens for ModelNames below.
            if (m.ProjectNames != null) { ProjectNames = m.ProjectNames; m.ProjectNames = null; }
            if (m.Models != null) Models = m.Models.Select(item => Model.CreateFromServiceObject(core, item)).ToList();
            if (m.ModelNames != null) { ModelNames = m.ModelNames; m.ModelNames = null; }
            if (m.IntagrationTables != null) IntagrationTables = m.IntagrationTables.Select(item => CreateIntegrationTableFromServiceObject(item)).ToList();
            if (m.Users != null) Users = m.Users.Select(item => User.CreateFromServiceObject(item)).ToList();
            if (m.View != null) View = View.CreateFromServiceObject(core, m.View);
            // Unlike the other lists, Scripts is left as a deferred Select, so
            // CreateFromServiceObject runs on each enumeration.
            if (m.Scripts != null) Scripts = m.Scripts.Select(item => Script.CreateFromServiceObject(item));
            // When m.Parameters is null, default settings built with the default translator are
            // used instead.
            Parameters = CreateParameterContainer(m.Parameters);
        }

        static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // With null input, the settings start from default values only. Otherwise the defaults
            // are initialized first and then overwritten by the given pairs, with
            // forDefaultSettings left false.
            return copyFrom == null ? new ModelAnalysisSettings(Selvano.Utils.Translator.GetDefaultTranslator())
                : new ModelAnalysisSettings(copyFrom);
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // The settings-only constructor creates default Parameters, which ShallowCopyFrom then
            // replaces with the source's values.
            var ret = new ModelAnalysis(Core, Translator);
            ret.ShallowCopyFrom(this);
            return ret;
        }

        /// <inheritdoc/>
        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);
            // The cast throws if other is not a ModelAnalysis. The collections and View are then
            // shared by reference with the source.
            var o = (ModelAnalysis)other;
            IntagrationTables = o.IntagrationTables;
            ModelNames = o.ModelNames;
            Models = o.Models;
            ProjectNames = o.ProjectNames;
            Projects = o.Projects;
            Scripts = o.Scripts;
            Users = o.Users;
            View = o.View;
            // Parameters alone gets a new ModelAnalysisSettings built from the source's pairs, so
            // later setting changes on the copy do not touch the source's settings object.
            Parameters = new ModelAnalysisSettings(o.Parameters, forDefaultSettings: false);
        }
    }
}
