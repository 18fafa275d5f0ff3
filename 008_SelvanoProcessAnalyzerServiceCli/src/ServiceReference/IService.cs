namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.selvano.com/ns/", ConfigurationName="ServiceReference.IService")]
    public interface IService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/Authenticate", ReplyAction="http://www.selvano.com/ns/IService/AuthenticateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/AuthenticateInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/AuthenticateSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.AuthenticationFailed), Action="http://www.selvano.com/ns/IService/AuthenticateAuthenticationFailedFault", Name="AuthenticationFailed")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientType), Action="http://www.selvano.com/ns/IService/AuthenticateUnsupportedClientTypeFault", Name="UnsupportedClientType")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientVersion), Action="http://www.selvano.com/ns/IService/AuthenticateUnsupportedClientVersionFault", Name="UnsupportedClientVersion")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.DataSourceUnavailable), Action="http://www.selvano.com/ns/IService/AuthenticateDataSourceUnavailableFault", Name="DataSourceUnavailable")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/AuthenticateUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/AuthenticateTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/AuthenticateIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.Collections.Generic.Dictionary<string, string> Authenticate(string logOnName, string password, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/AuthenticateSession", ReplyAction="http://www.selvano.com/ns/IService/AuthenticateSessionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/AuthenticateSessionInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/AuthenticateSessionSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.AuthenticationFailed), Action="http://www.selvano.com/ns/IService/AuthenticateSessionAuthenticationFailedFault", Name="AuthenticationFailed")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientType), Action="http://www.selvano.com/ns/IService/AuthenticateSessionUnsupportedClientTypeFault", Name="UnsupportedClientType")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientVersion), Action="http://www.selvano.com/ns/IService/AuthenticateSessionUnsupportedClientVersionFault", Name="UnsupportedClientVersion")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.DataSourceUnavailable), Action="http://www.selvano.com/ns/IService/AuthenticateSessionDataSourceUnavailableFault", Name="DataSourceUnavailable")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/AuthenticateSessionUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/AuthenticateSessionTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/AuthenticateSessionIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.RemoteAuthenticationTypes.SessionAuthenticationResult AuthenticateSession(string sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetSessionStatus", ReplyAction="http://www.selvano.com/ns/IService/GetSessionStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetSessionStatusInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetSessionStatusSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.AuthenticationFailed), Action="http://www.selvano.com/ns/IService/GetSessionStatusAuthenticationFailedFault", Name="AuthenticationFailed")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientType), Action="http://www.selvano.com/ns/IService/GetSessionStatusUnsupportedClientTypeFault", Name="UnsupportedClientType")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientVersion), Action="http://www.selvano.com/ns/IService/GetSessionStatusUnsupportedClientVersionFault", Name="UnsupportedClientVersion")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.DataSourceUnavailable), Action="http://www.selvano.com/ns/IService/GetSessionStatusDataSourceUnavailableFault", Name="DataSourceUnavailable")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetSessionStatusUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetSessionStatusTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetSessionStatusIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.RemoteAuthenticationTypes.SessionStatusResult GetSessionStatus(string sessionId, string ipAddress);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/LogOff", ReplyAction="http://www.selvano.com/ns/IService/LogOffResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/LogOffIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void LogOff(string sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetModels", ReplyAction="http://www.selvano.com/ns/IService/GetModelsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetModelsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetModelsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetModelsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetModelsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetModelsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetModelsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetModelsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Model[] GetModels(string sessionId, long[] modelIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetProjects", ReplyAction="http://www.selvano.com/ns/IService/GetProjectsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetProjectsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetProjectsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetProjectsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetProjectsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetProjectsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetProjectsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetProjectsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Project[] GetProjects(string sessionId, long[] projectIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetProject", ReplyAction="http://www.selvano.com/ns/IService/SetProjectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetProjectInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetProjectSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetProjectOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetProjectUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetProjectUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetProjectTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetProjectIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long SetProject(string sessionId, Project project, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteProject", ReplyAction="http://www.selvano.com/ns/IService/DeleteProjectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteProjectInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteProjectSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteProjectOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteProjectUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/DeleteProjectUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/DeleteProjectTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/DeleteProjectIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void DeleteProject(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAnalysisAsImage", ReplyAction="http://www.selvano.com/ns/IService/GetAnalysisAsImageResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetAnalysisAsImageIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.IO.Stream GetAnalysisAsImage(string sessionId, Selvano.Utils.ModelViewId ids, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.AnalysisType analysisType, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ProcessAnalysisType processAnalysisType, double minTransitionPercentage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArray", ReplyAction="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArraySessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetAnalysisImageAsByteArrayIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        byte[] GetAnalysisImageAsByteArray(string sessionId, Selvano.Utils.ModelViewId ids, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.AnalysisType analysisType, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ProcessAnalysisType processAnalysisType, double minTransitionPercentage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAnalysis", ReplyAction="http://www.selvano.com/ns/IService/GetAnalysisResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetAnalysisInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetAnalysisSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetAnalysisOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetAnalysisUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetAnalysisUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.CalculationError), Action="http://www.selvano.com/ns/IService/GetAnalysisCalculationErrorFault", Name="CalculationError")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/GetAnalysisUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetAnalysisTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetAnalysisIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis GetAnalysis(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetEventObjects", ReplyAction="http://www.selvano.com/ns/IService/GetEventObjectsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetEventObjectsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetEventObjectsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetEventObjectsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetEventObjectsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetEventObjectsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetEventObjectsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetEventObjectsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.EventObject[] GetEventObjects(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetDefaultViewId", ReplyAction="http://www.selvano.com/ns/IService/GetDefaultViewIdResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetDefaultViewIdIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.ModelViewId GetDefaultViewId(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/Import", ReplyAction="http://www.selvano.com/ns/IService/ImportResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ImportInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ImportSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ImportOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IService/ImportQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ImportUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ImportUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ImportUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SapError), Action="http://www.selvano.com/ns/IService/ImportSapErrorFault", Name="SapError")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.PasqlError), Action="http://www.selvano.com/ns/IService/ImportPasqlErrorFault", Name="PasqlError")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ImportTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ImportIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Selvano.Utils.ProjectTableId))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(Selvano.Utils.ModelViewId))]
        Selvano.Utils.ProjectIdContainer Import(string sessionId, Selvano.Utils.SimpleDataTable dataTable, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ImportHiddenIds", ReplyAction="http://www.selvano.com/ns/IService/ImportHiddenIdsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ImportHiddenIdsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long ImportHiddenIds(string sessionId, Selvano.Utils.ModelViewId ids, string objectTypeName, long[] hiddenIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ResetDatabase", ReplyAction="http://www.selvano.com/ns/IService/ResetDatabaseResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ResetDatabaseInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ResetDatabaseSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ResetDatabaseOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ResetDatabaseUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ResetDatabaseUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ResetDatabaseTimeOutExceptionFault", Name="TimeOutException")]
        void ResetDatabase(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetModel", ReplyAction="http://www.selvano.com/ns/IService/GetModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ModelDataExport GetModel(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetModelAsStream", ReplyAction="http://www.selvano.com/ns/IService/GetModelAsStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetModelAsStreamInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetModelAsStreamSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetModelAsStreamOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetModelAsStreamUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetModelAsStreamUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetModelAsStreamTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetModelAsStreamIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.IO.Stream GetModelAsStream(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetStream", ReplyAction="http://www.selvano.com/ns/IService/GetStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetStreamInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetStreamSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetStreamOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetStreamUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetStreamUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetStreamTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetStreamIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.IO.Stream GetStream(string sessionId, string streamId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/WebImportModel", ReplyAction="http://www.selvano.com/ns/IService/WebImportModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/WebImportModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/WebImportModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/WebImportModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IService/WebImportModelQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/WebImportModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/WebImportModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/WebImportModelUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/WebImportModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/WebImportModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.ModelViewId WebImportModel(System.IO.Stream stream);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ImportModel", ReplyAction="http://www.selvano.com/ns/IService/ImportModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ImportModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ImportModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ImportModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IService/ImportModelQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ImportModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ImportModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ImportModelUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ImportModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ImportModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.EtlReportIdContainer ImportModel(string sessionId, byte[] data, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ImportModelFromStream", ReplyAction="http://www.selvano.com/ns/IService/ImportModelFromStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ImportModelFromStreamIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.EtlReportIdContainer ImportModelFromStream(System.IO.Stream data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteModel", ReplyAction="http://www.selvano.com/ns/IService/DeleteModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/DeleteModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/DeleteModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/DeleteModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void DeleteModel(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetViews", ReplyAction="http://www.selvano.com/ns/IService/GetViewsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetViewsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetViewsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetViewsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetViewsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetViewsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetViewsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetViewsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.View[] GetViews(string sessionId, long[] viewIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetView", ReplyAction="http://www.selvano.com/ns/IService/SetViewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetViewInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetViewSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetViewOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetViewUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetViewUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetViewTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetViewIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long SetView(string sessionId, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.View view, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteViews", ReplyAction="http://www.selvano.com/ns/IService/DeleteViewsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteViewsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteViewsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteViewsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteViewsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/DeleteViewsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/DeleteViewsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/DeleteViewsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void DeleteViews(string sessionId, long[] viewIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetReports", ReplyAction="http://www.selvano.com/ns/IService/GetReportsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetReportsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetReportsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetReportsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetReportsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetReportsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetReportsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetReportsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Report[] GetReports(string sessionId, long[] reportIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetReport", ReplyAction="http://www.selvano.com/ns/IService/SetReportResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetReportInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetReportSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetReportOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetReportUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetReportUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetReportTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetReportIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long SetReport(string sessionId, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Report report, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteReports", ReplyAction="http://www.selvano.com/ns/IService/DeleteReportsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteReportsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteReportsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteReportsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteReportsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/DeleteReportsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/DeleteReportsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/DeleteReportsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void DeleteReports(string sessionId, long[] reportIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ApplyAnalysisFilters", ReplyAction="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ApplyAnalysisFiltersIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long ApplyAnalysisFilters(string sessionId, Selvano.Utils.ModelViewId ids, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ViewFilterType filterType, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CancelOperation", ReplyAction="http://www.selvano.com/ns/IService/CancelOperationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/CancelOperationInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/CancelOperationSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/CancelOperationOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/CancelOperationUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/CancelOperationUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/CancelOperationTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/CancelOperationIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void CancelOperation(string sessionId, string operationIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CancelQueryOperation", ReplyAction="http://www.selvano.com/ns/IService/CancelQueryOperationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/CancelQueryOperationInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/CancelQueryOperationSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/CancelQueryOperationOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/CancelQueryOperationUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/CancelQueryOperationUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/CancelQueryOperationTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/CancelQueryOperationIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void CancelQueryOperation(string sessionId, string[] queryIdentifiers, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://www.selvano.com/ns/IService/EndClientOperation")]
        void EndClientOperation(string sessionId, long operationId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetOperationStatus", ReplyAction="http://www.selvano.com/ns/IService/GetOperationStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetOperationStatusInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetOperationStatusSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetOperationStatusOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetOperationStatusUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetOperationStatusUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetOperationStatusTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetOperationStatusIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.OperationStatus GetOperationStatus(string sessionId, string operationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetOperationProgress", ReplyAction="http://www.selvano.com/ns/IService/GetOperationProgressResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetOperationProgressInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetOperationProgressSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetOperationProgressOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetOperationProgressUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetOperationProgressUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetOperationProgressTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetOperationProgressIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.OperationProgress GetOperationProgress(string sessionId, string operationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAttributeTypes", ReplyAction="http://www.selvano.com/ns/IService/GetAttributeTypesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetAttributeTypesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetAttributeTypesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetAttributeTypesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetAttributeTypesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetAttributeTypesUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetAttributeTypesTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetAttributeTypesIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.AttributeType[] GetAttributeTypes(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetUsers", ReplyAction="http://www.selvano.com/ns/IService/GetUsersResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetUsersInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetUsersSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetUsersOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetUsersUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetUsersUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetUsersTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetUsersIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.User[] GetUsers(string sessionId, int[] userIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetUser", ReplyAction="http://www.selvano.com/ns/IService/SetUserResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetUserInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetUserSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetUserOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetUserUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetUserUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetUserTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetUserIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        int SetUser(string sessionId, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.User user, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetPermissionsForUser", ReplyAction="http://www.selvano.com/ns/IService/GetPermissionsForUserResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetPermissionsForUserIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.Collections.Generic.Dictionary<long, Selvano.Utils.PermissionType[]> GetPermissionsForUser(string sessionId, int userId, long[] projectIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetUserRoles", ReplyAction="http://www.selvano.com/ns/IService/GetUserRolesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetUserRolesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetUserRolesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetUserRolesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetUserRolesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetUserRolesUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetUserRolesTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetUserRolesIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Role[] GetUserRoles(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ModifyUserRelations", ReplyAction="http://www.selvano.com/ns/IService/ModifyUserRelationsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ModifyUserRelationsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void ModifyUserRelations(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CopyProject", ReplyAction="http://www.selvano.com/ns/IService/CopyProjectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/CopyProjectInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/CopyProjectSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/CopyProjectOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/CopyProjectUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/CopyProjectUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/CopyProjectTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/CopyProjectIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.ModelViewId CopyProject(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CopyModel", ReplyAction="http://www.selvano.com/ns/IService/CopyModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/CopyModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/CopyModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/CopyModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/CopyModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/CopyModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/CopyModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/CopyModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.ModelViewId CopyModel(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetOperationStatuses", ReplyAction="http://www.selvano.com/ns/IService/GetOperationStatusesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetOperationStatusesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetOperationStatusesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetOperationStatusesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetOperationStatusesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetOperationStatusesUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetOperationStatusesTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetOperationStatusesIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.OperationStatus[] GetOperationStatuses(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CopyView", ReplyAction="http://www.selvano.com/ns/IService/CopyViewResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/CopyViewInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/CopyViewSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/CopyViewOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/CopyViewUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/CopyViewUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/CopyViewTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/CopyViewIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long CopyView(string sessionId, long viewId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetModelIdForViewId", ReplyAction="http://www.selvano.com/ns/IService/GetModelIdForViewIdResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetModelIdForViewIdIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long GetModelIdForViewId(string sessionId, long viewId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetModel", ReplyAction="http://www.selvano.com/ns/IService/SetModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.ModelViewId SetModel(string sessionId, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Model model, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetActivities", ReplyAction="http://www.selvano.com/ns/IService/GetActivitiesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetActivitiesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetActivitiesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetActivitiesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetActivitiesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetActivitiesUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetActivitiesTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetActivitiesIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Activity[] GetActivities(string sessionId, Selvano.Utils.ModelViewId ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/Test", ReplyAction="http://www.selvano.com/ns/IService/TestResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/TestInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/TestSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/TestOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/TestUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/TestUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/TestTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/TestIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.Collections.Generic.Dictionary<string, string> Test(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetUserAttribute", ReplyAction="http://www.selvano.com/ns/IService/GetUserAttributeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetUserAttributeInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetUserAttributeSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetUserAttributeOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetUserAttributeUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetUserAttributeUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetUserAttributeTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetUserAttributeIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        string GetUserAttribute(string sessionId, int userId, Selvano.Utils.ModelViewId ids, string key, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetUserAttribute", ReplyAction="http://www.selvano.com/ns/IService/SetUserAttributeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetUserAttributeInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetUserAttributeSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetUserAttributeOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetUserAttributeUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetUserAttributeUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetUserAttributeTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetUserAttributeIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void SetUserAttribute(string sessionId, int userId, Selvano.Utils.ModelViewId ids, string key, string value, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetConfiguration", ReplyAction="http://www.selvano.com/ns/IService/GetConfigurationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetConfigurationInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetConfigurationSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetConfigurationOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetConfigurationUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetConfigurationUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetConfigurationTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetConfigurationIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.Collections.Generic.Dictionary<string, string> GetConfiguration(string sessionId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetObjectFlags", ReplyAction="http://www.selvano.com/ns/IService/GetObjectFlagsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetObjectFlagsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetObjectFlagsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetObjectFlagsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetObjectFlagsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetObjectFlagsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetObjectFlagsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetObjectFlagsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.Collections.Generic.Dictionary<long, System.Nullable<long>> GetObjectFlags(string sessionId, long[] objectIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/RunScript", ReplyAction="http://www.selvano.com/ns/IService/RunScriptResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/RunScriptInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/RunScriptSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/RunScriptOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/RunScriptUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/RunScriptUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/RunScriptUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SapError), Action="http://www.selvano.com/ns/IService/RunScriptSapErrorFault", Name="SapError")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.PasqlError), Action="http://www.selvano.com/ns/IService/RunScriptPasqlErrorFault", Name="PasqlError")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/RunScriptTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.ClientSideExecution), Action="http://www.selvano.com/ns/IService/RunScriptClientSideExecutionFault", Name="ClientSideExecution")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/RunScriptIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.EtlAnalysis RunScript(string sessionId, long scriptId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetScripts", ReplyAction="http://www.selvano.com/ns/IService/GetScriptsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetScriptsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetScriptsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetScriptsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetScriptsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetScriptsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetScriptsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetScriptsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Script[] GetScripts(string sessionId, long[] scriptIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetScript", ReplyAction="http://www.selvano.com/ns/IService/SetScriptResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetScriptInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetScriptSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetScriptOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetScriptUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetScriptUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetScriptTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetScriptIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        System.Nullable<long> SetScript(string sessionId, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Script script, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteScripts", ReplyAction="http://www.selvano.com/ns/IService/DeleteScriptsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteScriptsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteScriptsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteScriptsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteScriptsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/DeleteScriptsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/DeleteScriptsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/DeleteScriptsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void DeleteScripts(string sessionId, long[] scriptIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ExportScripts", ReplyAction="http://www.selvano.com/ns/IService/ExportScriptsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ExportScriptsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ExportScriptsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ExportScriptsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ExportScriptsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ExportScriptsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ExportScriptsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ExportScriptsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        string ExportScripts(string sessionId, long[] ids, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ImportScripts", ReplyAction="http://www.selvano.com/ns/IService/ImportScriptsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ImportScriptsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ImportScriptsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ImportScriptsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ImportScriptsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ImportScriptsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ImportScriptsUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ImportScriptsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ImportScriptsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long[] ImportScripts(string sessionId, string serialized, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetIdsForModels", ReplyAction="http://www.selvano.com/ns/IService/GetIdsForModelsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetIdsForModelsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetIdsForModelsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetIdsForModelsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetIdsForModelsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetIdsForModelsUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/GetIdsForModelsUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetIdsForModelsTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetIdsForModelsIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.ModelViewId[] GetIdsForModels(string sessionId, long[] ids, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ModelType type, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ValidateModel", ReplyAction="http://www.selvano.com/ns/IService/ValidateModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ValidateModelInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ValidateModelSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ValidateModelOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ValidateModelUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ValidateModelUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ValidateModelUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ValidateModelTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ValidateModelIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void ValidateModel(string sessionId, long modelId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ResetModelCache", ReplyAction="http://www.selvano.com/ns/IService/ResetModelCacheResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ResetModelCacheInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ResetModelCacheSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ResetModelCacheOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ResetModelCacheUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ResetModelCacheUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ResetModelCacheUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/ResetModelCacheTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/ResetModelCacheIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void ResetModelCache(string sessionId, long modelId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetCacheStatus", ReplyAction="http://www.selvano.com/ns/IService/GetCacheStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetCacheStatusInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetCacheStatusSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetCacheStatusOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetCacheStatusUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetCacheStatusUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/GetCacheStatusUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetCacheStatusTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetCacheStatusIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Selvano.Utils.CacheStatus GetCacheStatus(string sessionId, long modelId, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetIntegrationTables", ReplyAction="http://www.selvano.com/ns/IService/GetIntegrationTablesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetIntegrationTablesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetIntegrationTablesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetIntegrationTablesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetIntegrationTablesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetIntegrationTablesUnsupportedOperationFault", Name="UnsupportedOperation")]
        Selvano.ProcessAnalyzer.Service.Client.ServiceReference.IntegrationTable[] GetIntegrationTables(string sessionId, long[] integrationTableIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/ImportRows", ReplyAction="http://www.selvano.com/ns/IService/ImportRowsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/ImportRowsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/ImportRowsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/ImportRowsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IService/ImportRowsQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/ImportRowsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IService/ImportRowsUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/ImportRowsUnsupportedOperationFault", Name="UnsupportedOperation")]
        long ImportRows(string sessionId, long projectId, string tableName, Selvano.Utils.SimpleDataTable rows, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteDataTables", ReplyAction="http://www.selvano.com/ns/IService/DeleteDataTablesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteDataTablesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteDataTablesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteDataTablesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IService/DeleteDataTablesQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteDataTablesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        void DeleteDataTables(string sessionId, long[] tableIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetIdeas", ReplyAction="http://www.selvano.com/ns/IService/GetIdeasResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/GetIdeasInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/GetIdeasSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/GetIdeasOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/GetIdeasUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/GetIdeasUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/GetIdeasTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/GetIdeasIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        Idea[] GetIdeas(string sessionId, long[] ideaIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetIdea", ReplyAction="http://www.selvano.com/ns/IService/SetIdeaResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/SetIdeaInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/SetIdeaSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/SetIdeaOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/SetIdeaUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/SetIdeaUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/SetIdeaTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/SetIdeaIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        long SetIdea(string sessionId, Idea idea, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteIdeas", ReplyAction="http://www.selvano.com/ns/IService/DeleteIdeasResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IService/DeleteIdeasInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IService/DeleteIdeasSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IService/DeleteIdeasOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IService/DeleteIdeasUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IService/DeleteIdeasUnsupportedOperationFault", Name="UnsupportedOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.TimeOutException), Action="http://www.selvano.com/ns/IService/DeleteIdeasTimeOutExceptionFault", Name="TimeOutException")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.IncompatibleClientVersion), Action="http://www.selvano.com/ns/IService/DeleteIdeasIncompatibleClientVersionFault", Name="IncompatibleClientVersion")]
        void DeleteIdeas(string sessionId, long[] ideaIds, System.Collections.Generic.Dictionary<string, string> parameters);
    }
}
