namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ServiceClient : System.ServiceModel.ClientBase<IService>, IService {
        
        public ServiceClient() {
        }
        
#if NETFRAMEWORK
        // Endpoint configuration from app.config exists only on .NET Framework; elsewhere the
        // client is made from a binding and an address (see Connection.GetServiceClient).
        public ServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
#endif
        
        public ServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Collections.Generic.Dictionary<string, string> Authenticate(string logOnName, string password, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.Authenticate(logOnName, password, parameters);
        }
        
        public Selvano.Utils.RemoteAuthenticationTypes.SessionAuthenticationResult AuthenticateSession(string sessionId) {
            return base.Channel.AuthenticateSession(sessionId);
        }
        
        public Selvano.Utils.RemoteAuthenticationTypes.SessionStatusResult GetSessionStatus(string sessionId, string ipAddress) {
            return base.Channel.GetSessionStatus(sessionId, ipAddress);
        }
        
        public void LogOff(string sessionId) {
            base.Channel.LogOff(sessionId);
        }
        
        public Model[] GetModels(string sessionId, long[] modelIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetModels(sessionId, modelIds, parameters);
        }
        
        public Project[] GetProjects(string sessionId, long[] projectIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetProjects(sessionId, projectIds, parameters);
        }
        
        public long SetProject(string sessionId, Project project, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetProject(sessionId, project, parameters);
        }
        
        public void DeleteProject(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteProject(sessionId, ids, parameters);
        }

        public System.IO.Stream GetAnalysisAsImage(string sessionId, Selvano.Utils.ModelViewId ids, AnalysisType analysisType, ProcessAnalysisType processAnalysisType, double minTransitionPercentage) {
            return base.Channel.GetAnalysisAsImage(sessionId, ids, analysisType, processAnalysisType, minTransitionPercentage);
        }

        public byte[] GetAnalysisImageAsByteArray(string sessionId, Selvano.Utils.ModelViewId ids, AnalysisType analysisType, ProcessAnalysisType processAnalysisType, double minTransitionPercentage) {
            return base.Channel.GetAnalysisImageAsByteArray(sessionId, ids, analysisType, processAnalysisType, minTransitionPercentage);
        }
        
        public GenericAnalysis GetAnalysis(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetAnalysis(sessionId, parameters);
        }
        
        public EventObject[] GetEventObjects(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetEventObjects(sessionId, parameters);
        }
        
        public Selvano.Utils.ModelViewId GetDefaultViewId(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetDefaultViewId(sessionId, ids, parameters);
        }
        
        public Selvano.Utils.ProjectIdContainer Import(string sessionId, Selvano.Utils.SimpleDataTable dataTable, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.Import(sessionId, dataTable, parameters);
        }
        
        public long ImportHiddenIds(string sessionId, Selvano.Utils.ModelViewId ids, string objectTypeName, long[] hiddenIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.ImportHiddenIds(sessionId, ids, objectTypeName, hiddenIds, parameters);
        }
        
        public void ResetDatabase(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.ResetDatabase(sessionId, parameters);
        }
        
        public ModelDataExport GetModel(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetModel(sessionId, ids, parameters);
        }
        
        public System.IO.Stream GetModelAsStream(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetModelAsStream(sessionId, ids, parameters);
        }
        
        public System.IO.Stream GetStream(string sessionId, string streamId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetStream(sessionId, streamId, parameters);
        }
        
        public Selvano.Utils.ModelViewId WebImportModel(System.IO.Stream stream) {
            return base.Channel.WebImportModel(stream);
        }
        
        public EtlReportIdContainer ImportModel(string sessionId, byte[] data, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.ImportModel(sessionId, data, parameters);
        }
        
        public EtlReportIdContainer ImportModelFromStream(System.IO.Stream data) {
            return base.Channel.ImportModelFromStream(data);
        }
        
        public void DeleteModel(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteModel(sessionId, ids, parameters);
        }
        
        public View[] GetViews(string sessionId, long[] viewIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetViews(sessionId, viewIds, parameters);
        }
        
        public long SetView(string sessionId, View view, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetView(sessionId, view, parameters);
        }
        
        public void DeleteViews(string sessionId, long[] viewIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteViews(sessionId, viewIds, parameters);
        }
        
        public Report[] GetReports(string sessionId, long[] reportIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetReports(sessionId, reportIds, parameters);
        }
        
        public long SetReport(string sessionId, Report report, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetReport(sessionId, report, parameters);
        }
        
        public void DeleteReports(string sessionId, long[] reportIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteReports(sessionId, reportIds, parameters);
        }
        
        public long ApplyAnalysisFilters(string sessionId, Selvano.Utils.ModelViewId ids, ViewFilterType filterType, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.ApplyAnalysisFilters(sessionId, ids, filterType, parameters);
        }
        
        public void CancelOperation(string sessionId, string operationIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.CancelOperation(sessionId, operationIds, parameters);
        }
        
        public void CancelQueryOperation(string sessionId, string[] queryIdentifiers, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.CancelQueryOperation(sessionId, queryIdentifiers, parameters);
        }
        
        public void EndClientOperation(string sessionId, long operationId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.EndClientOperation(sessionId, operationId, ids, parameters);
        }
        
        public OperationStatus GetOperationStatus(string sessionId, string operationId) {
            return base.Channel.GetOperationStatus(sessionId, operationId);
        }
        
        public Selvano.Utils.OperationProgress GetOperationProgress(string sessionId, string operationId) {
            return base.Channel.GetOperationProgress(sessionId, operationId);
        }
        
        public AttributeType[] GetAttributeTypes(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetAttributeTypes(sessionId, ids, parameters);
        }
        
        public User[] GetUsers(string sessionId, int[] userIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetUsers(sessionId, userIds, parameters);
        }
        
        public int SetUser(string sessionId, User user, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetUser(sessionId, user, parameters);
        }
        
        public System.Collections.Generic.Dictionary<long, Selvano.Utils.PermissionType[]> GetPermissionsForUser(string sessionId, int userId, long[] projectIds) {
            return base.Channel.GetPermissionsForUser(sessionId, userId, projectIds);
        }
        
        public Role[] GetUserRoles(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetUserRoles(sessionId, parameters);
        }
        
        public void ModifyUserRelations(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.ModifyUserRelations(sessionId, parameters);
        }
        
        public Selvano.Utils.ModelViewId CopyProject(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.CopyProject(sessionId, ids, parameters);
        }
        
        public Selvano.Utils.ModelViewId CopyModel(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.CopyModel(sessionId, ids, parameters);
        }
        
        public OperationStatus[] GetOperationStatuses(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetOperationStatuses(sessionId, parameters);
        }
        
        public long CopyView(string sessionId, long viewId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.CopyView(sessionId, viewId, parameters);
        }
        
        public long GetModelIdForViewId(string sessionId, long viewId) {
            return base.Channel.GetModelIdForViewId(sessionId, viewId);
        }
        
        public Selvano.Utils.ModelViewId SetModel(string sessionId, Model model, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetModel(sessionId, model, parameters);
        }
        
        public Activity[] GetActivities(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetActivities(sessionId, ids, parameters);
        }
        
        public System.Collections.Generic.Dictionary<string, string> Test(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.Test(sessionId, parameters);
        }
        
        public string GetUserAttribute(string sessionId, int userId, Selvano.Utils.ModelViewId ids, string key, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetUserAttribute(sessionId, userId, ids, key, parameters);
        }
        
        public void SetUserAttribute(string sessionId, int userId, Selvano.Utils.ModelViewId ids, string key, string value, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.SetUserAttribute(sessionId, userId, ids, key, value, parameters);
        }
        
        public System.Collections.Generic.Dictionary<string, string> GetConfiguration(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetConfiguration(sessionId, parameters);
        }
        
        public System.Collections.Generic.Dictionary<long, System.Nullable<long>> GetObjectFlags(string sessionId, long[] objectIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetObjectFlags(sessionId, objectIds, parameters);
        }
        
        public EtlAnalysis RunScript(string sessionId, long scriptId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.RunScript(sessionId, scriptId, parameters);
        }
        
        public Script[] GetScripts(string sessionId, long[] scriptIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetScripts(sessionId, scriptIds, parameters);
        }
        
        public System.Nullable<long> SetScript(string sessionId, Script script, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetScript(sessionId, script, parameters);
        }
        
        public void DeleteScripts(string sessionId, long[] scriptIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteScripts(sessionId, scriptIds, parameters);
        }
        
        public string ExportScripts(string sessionId, long[] ids, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.ExportScripts(sessionId, ids, parameters);
        }
        
        public long[] ImportScripts(string sessionId, string serialized, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.ImportScripts(sessionId, serialized, parameters);
        }
        
        public Selvano.Utils.ModelViewId[] GetIdsForModels(string sessionId, long[] ids, ModelType type, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetIdsForModels(sessionId, ids, type, parameters);
        }
        
        public void ValidateModel(string sessionId, long modelId, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.ValidateModel(sessionId, modelId, parameters);
        }
        
        public void ResetModelCache(string sessionId, long modelId, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.ResetModelCache(sessionId, modelId, parameters);
        }
        
        public Selvano.Utils.CacheStatus GetCacheStatus(string sessionId, long modelId, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetCacheStatus(sessionId, modelId, parameters);
        }
        
        public IntegrationTable[] GetIntegrationTables(string sessionId, long[] integrationTableIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetIntegrationTables(sessionId, integrationTableIds, parameters);
        }
        
        public long ImportRows(string sessionId, long projectId, string tableName, Selvano.Utils.SimpleDataTable rows, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.ImportRows(sessionId, projectId, tableName, rows, parameters);
        }
        
        public void DeleteDataTables(string sessionId, long[] tableIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteDataTables(sessionId, tableIds, parameters);
        }
        
        public Idea[] GetIdeas(string sessionId, long[] ideaIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.GetIdeas(sessionId, ideaIds, parameters);
        }
        
        public long SetIdea(string sessionId, Idea idea, System.Collections.Generic.Dictionary<string, string> parameters) {
            return base.Channel.SetIdea(sessionId, idea, parameters);
        }
        
        public void DeleteIdeas(string sessionId, long[] ideaIds, System.Collections.Generic.Dictionary<string, string> parameters) {
            base.Channel.DeleteIdeas(sessionId, ideaIds, parameters);
        }
    }
}
