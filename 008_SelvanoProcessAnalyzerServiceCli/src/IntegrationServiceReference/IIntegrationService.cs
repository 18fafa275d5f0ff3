namespace Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.selvano.com/ns/", ConfigurationName="IntegrationServiceReference.IIntegrationService")]
    public interface IIntegrationService {
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IIntegrationService/Authenticate", ReplyAction="http://www.selvano.com/ns/IIntegrationService/AuthenticateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IIntegrationService/AuthenticateInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IIntegrationService/AuthenticateSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.AuthenticationFailed), Action="http://www.selvano.com/ns/IIntegrationService/AuthenticateAuthenticationFailedFault", Name="AuthenticationFailed")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientType), Action="http://www.selvano.com/ns/IIntegrationService/AuthenticateUnsupportedClientTypeFault", Name="UnsupportedClientType")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedClientVersion), Action="http://www.selvano.com/ns/IIntegrationService/AuthenticateUnsupportedClientVersionFault", Name="UnsupportedClientVersion")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.DataSourceUnavailable), Action="http://www.selvano.com/ns/IIntegrationService/AuthenticateDataSourceUnavailableFault", Name="DataSourceUnavailable")]
        System.Collections.Generic.Dictionary<string, string> Authenticate(string logOnName, string password, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IIntegrationService/LogOff", ReplyAction="http://www.selvano.com/ns/IIntegrationService/LogOffResponse")]
        void LogOff(string sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTables", ReplyAction="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTablesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTablesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTablesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTablesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTablesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IIntegrationService/GetIntegrationTablesUnsupportedOperationFault" +
            "", Name="UnsupportedOperation")]
        Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference.IntegrationTable[] GetIntegrationTables(string sessionId, long[] integrationTableIds, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IIntegrationService/ImportRows", ReplyAction="http://www.selvano.com/ns/IIntegrationService/ImportRowsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UserInputErrorOperation), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsUserInputErrorOperationFault", Name="UserInputErrorOperation")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnsupportedOperation), Action="http://www.selvano.com/ns/IIntegrationService/ImportRowsUnsupportedOperationFault", Name="UnsupportedOperation")]
        long ImportRows(string sessionId, long projectId, string tableName, Selvano.Utils.SimpleDataTable rows, System.Collections.Generic.Dictionary<string, string> parameters);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IIntegrationService/DeleteDataTables", ReplyAction="http://www.selvano.com/ns/IIntegrationService/DeleteDataTablesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.InvalidSession), Action="http://www.selvano.com/ns/IIntegrationService/DeleteDataTablesInvalidSessionFault", Name="InvalidSession")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.SessionExpired), Action="http://www.selvano.com/ns/IIntegrationService/DeleteDataTablesSessionExpiredFault", Name="SessionExpired")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.OperationAborted), Action="http://www.selvano.com/ns/IIntegrationService/DeleteDataTablesOperationAbortedFault", Name="OperationAborted")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.QuotaExceeded), Action="http://www.selvano.com/ns/IIntegrationService/DeleteDataTablesQuotaExceededFault", Name="QuotaExceeded")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.Utils.UnauthorizedAccess), Action="http://www.selvano.com/ns/IIntegrationService/DeleteDataTablesUnauthorizedAccessFault", Name="UnauthorizedAccess")]
        void DeleteDataTables(string sessionId, long[] tableIds, System.Collections.Generic.Dictionary<string, string> parameters);
    }
}
