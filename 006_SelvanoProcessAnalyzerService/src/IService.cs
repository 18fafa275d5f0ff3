using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common;
using Selvano.Utils;
using System.Web.Security;

namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// The main web service.
    /// </summary>
    [ServiceContract(Namespace = "http://analytics.example/ns/", SessionMode = SessionMode.Allowed)]
    [ServiceKnownType(typeof(Translator))]
    [ServiceKnownType(typeof(GenericAnalysis))]
    [ServiceKnownType(typeof(EventAnalysis))]
    [ServiceKnownType(typeof(CaseAnalysis))]
    [ServiceKnownType(typeof(IntegrationTableAnalysis))]
    [ServiceKnownType(typeof(OperationLogAnalysis))]
    [ServiceKnownType(typeof(GraphAnalysis))]
    [ServiceKnownType(typeof(DurationAnalysis))]
    [ServiceKnownType(typeof(DurationAnalysis.Duration))]
    [ServiceKnownType(typeof(ProfilingAnalysis))]
    [ServiceKnownType(typeof(VariationAnalysis))]
    [ServiceKnownType(typeof(VariationChartAnalysis))]
    [ServiceKnownType(typeof(EventTypeAnalysis))]
    [ServiceKnownType(typeof(EventTypeChartAnalysis))]
    [ServiceKnownType(typeof(UserRightAnalysis))]
    [ServiceKnownType(typeof(InfluencerAnalysis))]
    [ServiceKnownType(typeof(ProfilingAnalysis.Category))]
    [ServiceKnownType(typeof(ProcessAnalysis))]
    [ServiceKnownType(typeof(ModelAnalysis))]
    [ServiceKnownType(typeof(PathAnalysis))]
    [ServiceKnownType(typeof(AnalysisRowData))]
    [ServiceKnownType(typeof(Analysis.FlowAnalysis))]
    [ServiceKnownType(typeof(AttributeType))]
    [ServiceKnownType(typeof(EventAttributeType))]
    [ServiceKnownType(typeof(CaseAttributeType))]
    [ServiceKnownType(typeof(PayloadObject))]
    [ServiceKnownType(typeof(Activity))]
    [ServiceKnownType(typeof(Activity.AttributeValueStatistics))]
    [ServiceKnownType(typeof(EventType))]
    [ServiceKnownType(typeof(Transition))]
    [ServiceKnownType(typeof(Flow))]
    [ServiceKnownType(typeof(VariationCore))]
    [ServiceKnownType(typeof(Variation))]
    [ServiceKnownType(typeof(ActivityCount))]
    [ServiceKnownType(typeof(Role))]
    [ServiceKnownType(typeof(User))]
    [ServiceKnownType(typeof(User.ProjectRole))]
    [ServiceKnownType(typeof(User.GroupUser))]
    [ServiceKnownType(typeof(User.GroupUserCollection))]
    [ServiceKnownType(typeof(View))]
    [ServiceKnownType(typeof(FilterRule))]
    [ServiceKnownType(typeof(IncludeEventTypesExpression))]
    [ServiceKnownType(typeof(ExcludeEventTypesExpression))]
    [ServiceKnownType(typeof(IncludeCasesExpression))]
    [ServiceKnownType(typeof(ExcludeCasesExpression))]
    [ServiceKnownType(typeof(IncludeVariationsExpression))]
    [ServiceKnownType(typeof(ExcludeVariationsExpression))]
    [ServiceKnownType(typeof(SetHiddenExpression))]
    [ServiceKnownType(typeof(ClearFiltersExpression))]
    [ServiceKnownType(typeof(UnionExpression))]
    [ServiceKnownType(typeof(IntersectionExpression))]
    [ServiceKnownType(typeof(NegationExpression))]
    [ServiceKnownType(typeof(Report))]
    [ServiceKnownType(typeof(UserPermission))]
    [ServiceKnownType(typeof(SimpleDataTable))]
    [ServiceKnownType(typeof(SimpleDataTable.ColumnCollection))]
    [ServiceKnownType(typeof(SimpleDataTable.Column))]
    [ServiceKnownType(typeof(Layout))]
    [ServiceKnownType(typeof(Layout.LayoutShape))]
    [ServiceKnownType(typeof(Layout.TextBox))]
    [ServiceKnownType(typeof(Layout.ActivityBox))]
    [ServiceKnownType(typeof(Layout.Connector))]
    [ServiceKnownType(typeof(Layout.StraightConnector))]
    [ServiceKnownType(typeof(Layout.CurvedConnector))]
    [ServiceKnownType(typeof(OperationStatus))]
    [ServiceKnownType(typeof(InfluencerAnalysis))]
    [ServiceKnownType(typeof(ProjectIdContainer))]
    [ServiceKnownType(typeof(ProjectTableId))]
    [ServiceKnownType(typeof(ModelViewId))]
    [ServiceKnownType(typeof(Model))]
    [ServiceKnownType(typeof(Project))]
    [ServiceKnownType(typeof(IntegrationTable))]
    [ServiceKnownType(typeof(Analysis.EtlAnalysis))]
    [ServiceKnownType(typeof(Analysis.EtlReportAnalysis))]
    [ServiceKnownType(typeof(EtlReportIdContainer))]
    [ServiceKnownType(typeof(StreamResult))]
    [ServiceKnownType(typeof(PasqlError))]
    [ServiceKnownType(typeof(ErrorContext))]
    [ServiceKnownType(typeof(CalculationError))]
    [ServiceKnownType(typeof(Script))]
    [ServiceKnownType(typeof(Script.InputParameter))]
    [ServiceKnownType(typeof(Script.LogEntry))]
    [ServiceKnownType(typeof(EventObject))]
    [ServiceKnownType(typeof(Utils.TimeOutException))]
    [ServiceKnownType(typeof(Utils.ClientSideExecution))]
    [ServiceKnownType(typeof(BaseObject.ExtraAttribute))]
    [ServiceKnownType(typeof(Analysis.ModelReportAnalysis))]
    [ServiceKnownType(typeof(Analysis.ProjectReportAnalysis))]
    [ServiceKnownType(typeof(Analysis.DataTableReportAnalysis))]
    [ServiceKnownType(typeof(Analysis.ScriptReportAnalysis))]
    [ServiceKnownType(typeof(ObjectIdName))]
    [ServiceKnownType(typeof(IncludeCaseAttributesExpression))]
    [ServiceKnownType(typeof(ExcludeCaseAttributesExpression))]
    [ServiceKnownType(typeof(IncludeEventAttributesExpression))]
    [ServiceKnownType(typeof(ExcludeEventAttributesExpression))]
    [ServiceKnownType(typeof(ObjectCounts))]
    [ServiceKnownType(typeof(TimeGroup.GroupCounts))]
    [ServiceKnownType(typeof(Analysis.FilterReportAnalysis))]
    [ServiceKnownType(typeof(Analysis.FilterRuleReportAnalysis))]
    [ServiceKnownType(typeof(Analysis.ScriptLogReportAnalysis))]
    public interface IService
    {
        /// <summary>
        /// Authenticates a user and return a session id that must be used in succeeding method calls.
        /// </summary>
        /// <param name="logOnName">
        /// The user name through which the user is logging on.
        /// </param>
        /// <param name="password">
        /// The password used in logging on.
        /// </param>
        /// <param name="parameters">
        /// Extra parameters that are used under special circumstances but omitted normally.
        /// One of the possible values is a client version number string; this should be
        /// given only by copies of the official PA client.
        /// The method returns a dictionary with various parameters.
        /// If the the authentication was successful, the session Id is in
        /// parameter <see cref="RemoteService.SessionId"/>.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// The log on name and/or password are incorrect.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientType">
        /// The client tried to log on using a client type that is no longer in use.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client tried to log on using an unsupported client version number.  For the most commonly used client (Web), this should mean
        /// the client and server are compatible.
        /// </exception>
        /// <exception cref="Utils.DataSourceUnavailable">
        /// The server data source was unavailable.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(AuthenticationFailed))]
        [FaultContract(typeof(UnsupportedClientType))]
        [FaultContract(typeof(UnsupportedClientVersion))]
        [FaultContract(typeof(DataSourceUnavailable))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        IDictionary<string, string> Authenticate(
            string logOnName,
            string password,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Checks the status of a session and returns possible service messages for the client.
        /// </summary>
        /// <param name="sessionId">
        /// The session id of a logged-in user.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(AuthenticationFailed))]
        [FaultContract(typeof(UnsupportedClientType))]
        [FaultContract(typeof(UnsupportedClientVersion))]
        [FaultContract(typeof(DataSourceUnavailable))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        RemoteAuthenticationTypes.SessionAuthenticationResult AuthenticateSession(string sessionId);

        /// <summary>
        /// Returns the status of a session.
        /// </summary>
        /// <param name="sessionId">
        /// The session id of a logged-in user.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client is no longer compatible with the server.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(AuthenticationFailed))]
        [FaultContract(typeof(UnsupportedClientType))]
        [FaultContract(typeof(UnsupportedClientVersion))]
        [FaultContract(typeof(DataSourceUnavailable))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        RemoteAuthenticationTypes.SessionStatusResult GetSessionStatus(string sessionId, string ipAddress);

        /// <summary>
        /// Logs off from a previously opened session.
        /// </summary>
        /// <param name="sessionId">
        /// The session id returned from method <see cref="Authenticate"/>.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// The given session id was not found at the server.  This can happen if the service has
        /// been restarted using some other method than this method, e.g., through Windows Services.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void LogOff(string sessionId);


        #region Models

        /// <summary>
        /// Returns information about a collection of models.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="modelIds">
        /// Id's of the models.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<Model> GetModels(
            string sessionId,
            IEnumerable<long> modelIds,
            IDictionary<string, string> parameters);

        // Returns information about a collection of projects. It has the same shape and declared
        // faults as GetModels. Because it is a WebGet, the id list and the parameters dictionary
        // are read from the query string rather than a request body.
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<Project> GetProjects(
            string sessionId,
            IEnumerable<long> projectIds,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Sets the properties of a project.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="project">
        /// The project.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        long SetProject(string sessionId, Project project, IDictionary<string, string> parameters);

        /// <summary>
        /// Deletes a project from the database.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.  The view id should be the -1 of default view.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteProject(
            string sessionId,
            ModelViewId ids,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Returns an image of a given type of analysis, e.g. a process diagram.
        /// </summary>
        /// <param name="sessionId">
        /// Session an id.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="analysisType">
        /// Type of analysis.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream GetAnalysisAsImage(
            string sessionId, ModelViewId ids, AnalysisType analysisType,
            ProcessAnalysisType processAnalysisType, double minTransitionPercentage);

        /// <summary>
        /// Returns an image of a given type of analysis, e.g. a process diagram.
        /// </summary>
        /// <param name="sessionId">
        /// Session an id.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="analysisType">
        /// Type of analysis.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        byte[] GetAnalysisImageAsByteArray(
            string sessionId, ModelViewId ids, AnalysisType analysisType,
            ProcessAnalysisType processAnalysisType, double minTransitionPercentage);

        /// <summary>
        /// Returns an analysis object.
        /// </summary>
        /// <param name="sessionId">
        /// The session id.
        /// </param>
        /// <param name="parameters">
        /// Parameters that are needed to give the correct result.
        /// </param>
        /// <returns>
        /// The analysis object.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client is no longer compatible with the server.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(CalculationError))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        GenericAnalysis GetAnalysis(
            string sessionId,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Returns event objects.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="parameters">
        /// Parameters that tell where to start, how many records etc.
        /// </param>
        /// <returns>
        /// the event objects.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<EventObject> GetEventObjects(
            string sessionId,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Returns the id of a view that is recognized as a default view by the client, or
        /// if no such view exists, an id with view id -1.  If only a model id is given in input param 'ids',
        /// the model id is set to the id of a model that is recognized as a default model by the 
        /// client, or if no such model exists, to the first available model.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of model and view to get parent ids of.  A special value -1 in the 
        /// '<see cref="ModelViewId.ModelId"/>' will result in trying to get an existing model that is recognized as default by the
        /// client.  This may fail.  Special value -1 in the '<see cref="ModelViewId.ViewId"/>' of ids will
        /// result in getting the default view for any model that is recognized as default by the client.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <remarks>
        /// This method works only for PA and WebAnalyst clients.
        /// </remarks>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ModelViewId GetDefaultViewId(
            string sessionId,
            ModelViewId ids,
            IDictionary<string, string> parameters = null);

        /// <summary>
        /// Imports data from a data table.
        /// The table is expected to be given in the format of <see cref="EventDataTableFormat"/>.
        /// </summary>
        /// <param name="sessionId">
        /// The session id.
        /// </param>
        /// <param name="dataTable">
        /// The data to be imported.
        /// </param>
        /// <param name="parameters">
        /// Parameters that are needed to give the correct result.
        /// </param>
        /// <returns>
        /// The id's of the imported project -- event and case ids are omitted (i.e. <see cref="ProjectIdContainer.EventId"/>
        /// and <see cref="ProjectIdContainer.CaseId"/> are not set.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client is no longer compatible with the server.
        /// </exception>
        /// <exception cref="SapError">
        /// Error with some SAP system.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(QuotaExceeded))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(SapError))]
        [FaultContract(typeof(PasqlError))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ProjectIdContainer Import(string sessionId, Utils.SimpleDataTable dataTable, IDictionary<string, string> parameters);

        /// <summary>
        /// Imports hidden ids of a view.
        /// </summary>
        /// <param name="sessionId">
        /// Session id.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="objectTypeName">
        /// Object type name, such as <see cref="ModelObjectTypes.Activity"/>.
        /// </param>
        /// <param name="hiddenIds">
        /// The ids to be set as hidden.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// The id of the "Hidden" script generated as a result of the import.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        long ImportHiddenIds(
            string sessionId,
            ModelViewId ids,
            string objectTypeName,
            IEnumerable<long> hiddenIds,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Resets the database i.e. removes the contents but retains some of the meta-data.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void ResetDatabase(string sessionId, IDictionary<string, string> parameters);

        /// <summary>
        /// Exports a model in XML format.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// The serialized object.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ModelDataExport GetModel(string sessionId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Exports a model in XML format and returns a stream.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// The serialized object.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream GetModelAsStream(string sessionId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Returns the stream identified by the given stream id.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="streamId">
        /// Id of the stream.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream GetStream(string sessionId, string streamId, IDictionary<string, string> parameters);

        /// <summary>
        /// Imports a serialized model.
        /// </summary>
        /// <param name="stream">
        /// Must support Position property.
        /// </param>
        /// <returns>
        /// Ids of the model.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(QuotaExceeded))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Xml)]
        ModelViewId WebImportModel(Stream stream);

        /// <summary>
        /// Imports a serialized model.
        /// </summary>
        /// <param name="sessionId">
        /// Id of the session.
        /// </param>
        /// <param name="data">
        /// The data as a zip file.
        /// </param>
        /// <param name="parameters">
        /// Should be null.
        /// </param>
        /// <returns>
        /// Ids of the resulting model and view ids.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(QuotaExceeded))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        EtlReportIdContainer ImportModel(
            string sessionId,
            byte[] data,
            IDictionary<string, string> parameters);

        #endregion Models


        #region Views

        /// <summary>
        /// Imports a serialized model.
        /// </summary>
        /// <param name="data">
        /// The data as a zip file.
        /// </param>
        /// <returns>
        /// Ids of the resulting model and view ids.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(QuotaExceeded))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Xml, BodyStyle = WebMessageBodyStyle.Bare)]
        EtlReportIdContainer ImportModelFromStream(Stream data);

        /// <summary>
        /// Deletes a serialized model.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteModel(string sessionId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Returns a collection of view identifiers.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="viewIds">
        /// View identifiers.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<View> GetViews(
            string sessionId,
            IEnumerable<long> viewIds,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Sets the attributes of the given view.
        /// </summary>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// View id.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        long SetView(string sessionId, View view, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes the given views from the given data source.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="viewIds">
        /// The views to delete.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteViews(string sessionId, IEnumerable<long> viewIds, IDictionary<string, string> parameters = null);

        #endregion Views

        #region Reports

        /// <summary>
        /// Returns reports.
        /// </summary>
        /// <param name="sessionId">
        /// Session id.
        /// </param>
        /// <param name="reportIds">
        /// Ids of the reports to get at server.
        /// </param>
        /// <param name="parameters">
        /// Parameters for future use.  Should be null.
        /// </param>
        /// <returns>
        /// The requested reports.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<Report> GetReports(
            string sessionId,
            IEnumerable<long> reportIds,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Inserts a report at the given data source.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="report">
        /// The report to insert or update.
        /// </param>
        /// <param name="parameters">
        /// Not used yet.
        /// </param>
        /// <returns>
        /// The id of the inserted or updated report.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        long SetReport(string sessionId, Report report, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes the given reports from the given data source.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="reportIds">
        /// Id of the reports to delete.
        /// </param>
        /// <param name="parameters">
        /// Not used yet.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteReports(string sessionId, IEnumerable<long> reportIds, IDictionary<string, string> parameters = null);

        #endregion Reports

        #region Associations

        /// <summary>
        /// Applies a filter to an analysed object, i.e. changes the analysed object to a subset of itself.
        /// </summary>
        /// <param name="ids">
        /// Ids of an analysable entity.
        /// </param>
        /// <param name="filterType">
        /// Type of filtering operation
        /// </param>
        /// <param name="parameters">
        /// Parameters that are needed to give the correct result.  Essentially the same parameters as those required by GetAnalysis().
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client is no longer compatible with the server.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        long ApplyAnalysisFilters(
            string sessionId,
            ModelViewId ids,
            ViewFilterType filterType,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Cancels the given operation.
        /// </summary>
        /// <param name="parameters">
        /// Parameters that are needed to give the correct result.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void CancelOperation(
            string sessionId,
            string operationIds,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Cancels the given query operation.
        /// </summary>
        /// <param name="parameters">
        /// Parameters that are needed to give the correct result.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void CancelQueryOperation(
            string sessionId,
            IEnumerable<string> queryIdentifiers,
            IDictionary<string, string> parameters);

        /// <summary>
        /// This is invoked when the client should terminate an asynchronous operation
        /// that was initiated earlier, e.g. when the user terminates the program.  This
        /// allows the server to clean up resources used by the asynchronous operation.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="operationId">
        /// Id of the operation that was cancelled.
        /// </param>
        /// <param name="ids">
        /// Id of the model (and the view if needed) from which the operation was initiated (default 0).
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract(IsOneWay = true)]
        [WebGet(RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void EndClientOperation(
            string sessionId,
            long operationId,
            ModelViewId ids,
            IDictionary<string, string> parameters);


        /// <summary>
        /// Polls the given asynchronous operation to check whether it has finished.
        /// </summary>
        /// <returns>
        /// The status of the operation
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client is no longer compatible with the server.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        OperationStatus GetOperationStatus(string sessionId, string operationId);

        /// <summary>
        /// Polls the given asynchronous operation to check its progress
        /// </summary>
        /// <returns>
        /// The progress of the operation
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// The session id is invalid.
        /// </exception>
        /// <exception cref="Utils.TimeOutException">
        /// Operation timed out.
        /// </exception>
        /// <exception cref="Utils.UnsupportedClientVersion">
        /// The client is no longer compatible with the server.
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        OperationProgress GetOperationProgress(string sessionId, string operationId);

        /// <summary>
        /// Returns a collection of attribute types.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the model and view.
        /// </param>
        /// <param name="parameters">
        /// Extra optional parameters.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<AttributeType> GetAttributeTypes(
            string sessionId,
            ModelViewId ids,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Returns a collection of users.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="userIds">
        /// User identifiers.
        /// </param>
        /// <param name="parameters">
        /// For special filtering, See <see cref="UserFilter"/>.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<User> GetUsers(
            string sessionId,
            IEnumerable<int> userIds,
            IDictionary<string, string> parameters);


        /// <summary>
        /// Sets the attributes of the given user.
        /// </summary>
        /// <param name="user">
        /// The user.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// User id.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        int SetUser(string sessionId, User user, IDictionary<string, string> parameters);

        // Returns the permissions a user holds in each project, keyed by project id. Unlike most
        // operations here it takes no parameters dictionary, so adding one later changes the
        // contract that existing clients call. The user id is an int, matching the ids used by
        // GetUsers and SetUser, while the project ids are longs, matching GetProjects.
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IDictionary<long, HashSet<PermissionType>> GetPermissionsForUser(
            string sessionId,
            int userId,
            IEnumerable<long> projectIds);

        /// <summary>
        /// Returns a collection of roles.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<Role> GetUserRoles(
            string sessionId,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Creates new user relations between the requested user and list of roles and projects.
        /// If previous relations existed, new role is added to the project but roles are not removed.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void ModifyUserRelations(string sessionId, IDictionary<string, string> parameters);
        #endregion Projects

        /// <summary>
        /// Copies a project to another project.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the source and target projects, Only projectId should be set at <see cref="ModelViewId"/>
        /// -1 should be used as target id if a new project should be created.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// Id of the copied object.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ModelViewId CopyProject(string sessionId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Copies a model to another model.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="ids">
        /// Ids of the source and target models, Only modelId should be set at <see cref="ModelViewId"/>
        /// -1 should be used as target id if a new project should be created.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// Id of the copied object.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ModelViewId CopyModel(string sessionId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Returns a collection of operation statuses.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<OperationStatus> GetOperationStatuses(string sessionId, IDictionary<string, string> parameters);

        /// <summary>
        /// Copies a view to a new view.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="viewId">
        /// Id of the source view.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        /// <returns>
        /// The id of the created new view.
        /// </returns>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        Int64 CopyView(string sessionId, long viewId, IDictionary<string, string> parameters);

        /// <summary>
        /// Gets the model id for a given view id. This is needed e.g. when client wants to load
        /// a view using GetEventObjects(), but only records the ViewControl id.
        /// </summary>
        /// <param name="viewId">
        /// The view id.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long GetModelIdForViewId(string sessionId, long viewId);

		// Creates or updates a model. Unlike SetProject and SetView, which return a single long,
		// it returns a ModelViewId, so callers get the model and view ids together. The "= null"
		// default on parameters applies only to C# callers that compile against this interface.
		// Web clients must send the value or leave it out of the JSON body.
		[OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        ModelViewId SetModel(string sessionId, Model model, IDictionary<string, string> parameters = null);

		// Returns the activities of the model and view named by ids. This is a WebGet, so the
		// ModelViewId and parameters are taken from the query string.
		[OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<Activity> GetActivities(string sessionId, ModelViewId ids, IDictionary<string, string> parameters);

        /// <summary>
        /// Tests the connection to a certain server.
        /// </summary>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IDictionary<string, string> Test(string sessionId, IDictionary<string, string> parameters);

        /// <summary>
        /// Returns an attribute of the given user.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="userId">
        /// The user for whom the attribute value is read.
        /// </param>
        /// <param name="ids">
        /// Model and view ids.
        /// </param>
        /// <param name="key">
        /// Key to the attribute that is to be read.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetUserAttribute(
            string sessionId,
            int userId,
            Selvano.Utils.ModelViewId ids,
            string key,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Set an attribute of the given user.  Attributes are forgotten when the user logs off from the current session.  If
        /// the value is an empty string, no value is saved.  There is no error or warning if save fails.  Save may fail
        /// if the user has no right to write to the given value.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="userId">
        /// The user for whom the attribute value is read.
        /// </param>
        /// <param name="ids">
        /// Model and view ids.
        /// </param>
        /// <param name="key">
        /// Key to the attribute that is to be saved.
        /// </param>
        /// <param name="value">
        /// The value of the attribute that is saved.  If empty, no value is saved.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void SetUserAttribute(
            string sessionId,
            int userId,
            Selvano.Utils.ModelViewId ids,
            string key,
            string value,
            IDictionary<string, string> parameters);

        /// <summary>
        /// Returns a configuration that is given to the client at the login phase.  This makes
        /// it easy to change server addresses that are otherwise fixed in the installation.
        /// </summary>
        /// <param name="sessionId">
        /// Session identifier.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IDictionary<string, string> GetConfiguration(string sessionId, IDictionary<string, string> parameters);

        /// <summary>
        /// Returns flags for the given objects.  See <see cref="ObjectFlag"/>.  If given an id that does
        /// not match an existing object, the returned dictionary does not even contain the given id.
        /// </summary>
        /// <param name="objectIds">
        /// The id's of objects, e.g. <see cref="Model.ObjectId"/> 
        /// or (<see cref="ModelViewId.ModelId"/>, <see cref="ModelViewId.ViewId"/>).
        /// </param>
        /// <param name="parameters">
        /// Extra optional parameters that are needed to get the correct result.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IDictionary<long, long?> GetObjectFlags(string sessionId, IEnumerable<long> objectIds, IDictionary<string, string> parameters = null);

        #region Scripts
        /// <summary>
        /// Runs a script that has been defined earlier.
        /// </summary>
        /// <param name="sessionId">
        /// Session id of the user.
        /// </param>
        /// <param name="scriptId">
        /// Id of the script.
        /// </param>
        /// <param name="parameters">
        /// See <see cref="Script.Parameters"/> for the list of main parameters needed to run a script.
        /// One special parameter is "RunAsync" = "1", which starts the operation asynchronously
        /// and allows the caller to poll the progress using <see cref="GetOperationStatus"/> and/or
        /// <see cref="GetOperationProgress"/>.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(SapError))]
        [FaultContract(typeof(PasqlError))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(Utils.ClientSideExecution))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        EtlAnalysis RunScript(string sessionId, long scriptId, Dictionary<string, string> parameters);

        // Returns the scripts with the given ids. Script.Parameters lists the inputs that
        // RunScript expects for each one.
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<Script> GetScripts(
            string sessionId,
            IEnumerable<long> scriptIds,
            IDictionary<string, string> parameters = null);

        /// <summary>
        /// Sets the properties of a data script that can later be run
        /// using <see cref="RunScript(string,long,System.Collections.Generic.Dictionary{string,string})"/>.
        /// These scripts can be used by a PA client in a scheduled mode.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long? SetScript(string sessionId, Script script, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes scripts.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void DeleteScripts(string sessionId, IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null);


        // Serializes the given scripts into a single string. ImportScripts takes that string and
        // returns the ids of the scripts it creates, so any change to this format must stay
        // readable by ImportScripts. This is a WebGet operation, so the id list and parameters
        // travel in the query string.
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string ExportScripts(string sessionId, IEnumerable<long> ids, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Imports serialized scripts.
        /// </summary>
        /// <exception cref="Utils.InvalidSession">
        /// </exception>
        /// <exception cref="Utils.SessionExpired">
        /// </exception>
        /// <exception cref="Utils.OperationAborted">
        /// </exception>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<long> ImportScripts(string sessionId, string serialized, IDictionary<string, string> parameters = null);
        #endregion Scripts

        #region Etl

        /// <summary>
        /// Needed by PAMF WebAnalyst.
        /// </summary>
        /// <param name="ids">
        /// Ids of project ids.
        /// </param>
        /// <param name="type">
        /// Project type.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<ModelViewId> GetIdsForModels(
            string sessionId,
            IEnumerable<long> ids,
            ModelType type,
            IDictionary<string, string> parameters = null);

        /// <summary>
        /// Validates a project by marking as modified.
        /// </summary>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        void ValidateModel(
            string sessionId,
            long modelId,
            IDictionary<string, string> parameters = null);

        /// <summary>
        /// Resets the model cache.
        /// </summary>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        void ResetModelCache(
            string sessionId,
            long modelId,
            IDictionary<string, string> parameters = null);

        // Reports the cache state of one model. It is paired with ResetModelCache and
        // ValidateModel, but only this operation carries a WebGet attribute. The other two are
        // therefore not bound to a Web HTTP address. UserInputErrorOperation is among its declared
        // faults, so a bad modelId or bad parameters can surface as that fault.
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(Utils.TimeOutException))]
        [FaultContract(typeof(IncompatibleClientVersion))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        CacheStatus GetCacheStatus(string sessionId, long modelId, IDictionary<string, string> parameters = null);
        #endregion Etl

        #region IntegrationTables

        /// <summary>
        /// Returns information about a collection of tables.
        /// </summary>
        /// <param name="integrationTableIds">
        /// Object id's of the tables.  Id's of the same table used by the ETL side have different
        /// object types.
        /// </param>
        /// <param name="parameters">
        /// For future use.  Should be null.
        /// </param>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UnsupportedOperation))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<IntegrationTable> GetIntegrationTables(string sessionId, IEnumerable<long> integrationTableIds, IDictionary<string, string> parameters = null);

        /// <summary>
        /// Inserts data to a given integration table.
        /// </summary>
        /// <param name="sessionId">
        /// The session id.
        /// </param>
        /// <param name="projectId">
        /// See <see cref="IntegrationTable.ProjectId"/>.
        /// </param>
        /// <param name="tableName">
        /// See <see cref="IntegrationTable.TableName"/>.
        /// </param>
        /// <param name="rows">
        /// The data to be imported.
        /// </param>
        /// <param name="parameters">
        /// Parameters that are needed to give the correct result.
        /// </param>
        /// <returns>
        /// Returns the time stamp assigned to the inserted data.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(QuotaExceeded))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [FaultContract(typeof(UserInputErrorOperation))]
        [FaultContract(typeof(UnsupportedOperation))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        long ImportRows(
            string sessionId,
            long projectId,
            string tableName,
            SimpleDataTable rows,
            IDictionary<string, string> parameters = null);

        /// <summary>
        /// Deletes data tables.  This method does NOT delete integration tables.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidSession))]
        [FaultContract(typeof(SessionExpired))]
        [FaultContract(typeof(OperationAborted))]
        [FaultContract(typeof(QuotaExceeded))]
        [FaultContract(typeof(UnauthorizedAccess))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        void DeleteDataTables(string sessionId, IEnumerable<long> tableIds, IDictionary<string, string> parameters = null);
        #endregion IntegrationTables
    }
}
