using IDuplexServiceCallback = Selvano.WebServices.BaseInterface.IServiceCallback;

namespace Selvano.WebServices.Client.SelvanoDuplexService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.selvano.com/ns/", ConfigurationName="SelvanoDuplexService.IDuplexService", CallbackContract=typeof(IDuplexServiceCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IDuplexService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/QueryObjectsAsXml", ReplyAction="http://www.selvano.com/ns/IService/QueryObjectsAsXmlResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/QueryObjectsAsXmlSelvanoExceptionFault", Name="SelvanoException")]
        string QueryObjectsAsXml(string sessionId, string query, string criteria, string sortBy, string attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/QueryObjectsAsXml", ReplyAction="http://www.selvano.com/ns/IService/QueryObjectsAsXmlResponse")]
        System.Threading.Tasks.Task<string> QueryObjectsAsXmlAsync(string sessionId, string query, string criteria, string sortBy, string attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/QueryObjects", ReplyAction="http://www.selvano.com/ns/IService/QueryObjectsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/QueryObjectsSelvanoExceptionFault", Name="SelvanoException")]
        Selvano.WebServices.BaseInterface.Objects.ResultSet QueryObjects(string sessionId, string query, string criteria, string sortBy, string attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/QueryObjects", ReplyAction="http://www.selvano.com/ns/IService/QueryObjectsResponse")]
        System.Threading.Tasks.Task<Selvano.WebServices.BaseInterface.Objects.ResultSet> QueryObjectsAsync(string sessionId, string query, string criteria, string sortBy, string attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/QueryObjectIds", ReplyAction="http://www.selvano.com/ns/IService/QueryObjectIdsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/QueryObjectIdsSelvanoExceptionFault", Name="SelvanoException")]
        string[] QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/QueryObjectIds", ReplyAction="http://www.selvano.com/ns/IService/QueryObjectIdsResponse")]
        System.Threading.Tasks.Task<string[]> QueryObjectIdsAsync(string sessionId, string query, string criteria, string sortBy, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAttributeAsString", ReplyAction="http://www.selvano.com/ns/IService/GetAttributeAsStringResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetAttributeAsStringSelvanoExceptionFault", Name="SelvanoException")]
        string GetAttributeAsString(string sessionId, string objectId, string attribute, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAttributeAsString", ReplyAction="http://www.selvano.com/ns/IService/GetAttributeAsStringResponse")]
        System.Threading.Tasks.Task<string> GetAttributeAsStringAsync(string sessionId, string objectId, string attribute, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PerformObjectOperation", ReplyAction="http://www.selvano.com/ns/IService/PerformObjectOperationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PerformObjectOperationSelvanoExceptionFault", Name="SelvanoException")]
        string PerformObjectOperation(string sessionId, string objectId, string operation, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PerformObjectOperation", ReplyAction="http://www.selvano.com/ns/IService/PerformObjectOperationResponse")]
        System.Threading.Tasks.Task<string> PerformObjectOperationAsync(string sessionId, string objectId, string operation, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAttributesAsStringDictionary", ReplyAction="http://www.selvano.com/ns/IService/GetAttributesAsStringDictionaryResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetAttributesAsStringDictionarySelvanoExceptionFault", Name="SelvanoException")]
        System.Collections.Generic.KeyValuePair<string, string>[] GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetAttributesAsStringDictionary", ReplyAction="http://www.selvano.com/ns/IService/GetAttributesAsStringDictionaryResponse")]
        System.Threading.Tasks.Task<System.Collections.Generic.KeyValuePair<string, string>[]> GetAttributesAsStringDictionaryAsync(string sessionId, string objectId, string attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetPortalUrl", ReplyAction="http://www.selvano.com/ns/IService/GetPortalUrlResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetPortalUrlSelvanoExceptionFault", Name="SelvanoException")]
        string GetPortalUrl(string sessionId, string objectId, string viewName, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetPortalUrl", ReplyAction="http://www.selvano.com/ns/IService/GetPortalUrlResponse")]
        System.Threading.Tasks.Task<string> GetPortalUrlAsync(string sessionId, string objectId, string viewName, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CreateObject", ReplyAction="http://www.selvano.com/ns/IService/CreateObjectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/CreateObjectSelvanoExceptionFault", Name="SelvanoException")]
        string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CreateObject", ReplyAction="http://www.selvano.com/ns/IService/CreateObjectResponse")]
        System.Threading.Tasks.Task<string> CreateObjectAsync(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CreateCopy", ReplyAction="http://www.selvano.com/ns/IService/CreateCopyResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/CreateCopySelvanoExceptionFault", Name="SelvanoException")]
        string CreateCopy(string sessionId, string objectIds, string parentIds, string[][] attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CreateCopy", ReplyAction="http://www.selvano.com/ns/IService/CreateCopyResponse")]
        System.Threading.Tasks.Task<string> CreateCopyAsync(string sessionId, string objectIds, string parentIds, string[][] attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CreateWorkflowTicket", ReplyAction="http://www.selvano.com/ns/IService/CreateWorkflowTicketResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/CreateWorkflowTicketSelvanoExceptionFault", Name="SelvanoException")]
        string CreateWorkflowTicket(string sessionId, string targetId, string workflowId, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CreateWorkflowTicket", ReplyAction="http://www.selvano.com/ns/IService/CreateWorkflowTicketResponse")]
        System.Threading.Tasks.Task<string> CreateWorkflowTicketAsync(string sessionId, string targetId, string workflowId, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteObject", ReplyAction="http://www.selvano.com/ns/IService/DeleteObjectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/DeleteObjectSelvanoExceptionFault", Name="SelvanoException")]
        void DeleteObject(string sessionId, string objectIds, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/DeleteObject", ReplyAction="http://www.selvano.com/ns/IService/DeleteObjectResponse")]
        System.Threading.Tasks.Task DeleteObjectAsync(string sessionId, string objectIds, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/AddReference", ReplyAction="http://www.selvano.com/ns/IService/AddReferenceResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/AddReferenceSelvanoExceptionFault", Name="SelvanoException")]
        void AddReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/AddReference", ReplyAction="http://www.selvano.com/ns/IService/AddReferenceResponse")]
        System.Threading.Tasks.Task AddReferenceAsync(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/RemoveReference", ReplyAction="http://www.selvano.com/ns/IService/RemoveReferenceResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/RemoveReferenceSelvanoExceptionFault", Name="SelvanoException")]
        void RemoveReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/RemoveReference", ReplyAction="http://www.selvano.com/ns/IService/RemoveReferenceResponse")]
        System.Threading.Tasks.Task RemoveReferenceAsync(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetAttribute", ReplyAction="http://www.selvano.com/ns/IService/SetAttributeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/SetAttributeSelvanoExceptionFault", Name="SelvanoException")]
        void SetAttribute(string sessionId, string objectIds, string attribute, string value, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetAttribute", ReplyAction="http://www.selvano.com/ns/IService/SetAttributeResponse")]
        System.Threading.Tasks.Task SetAttributeAsync(string sessionId, string objectIds, string attribute, string value, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetAttributes", ReplyAction="http://www.selvano.com/ns/IService/SetAttributesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/SetAttributesSelvanoExceptionFault", Name="SelvanoException")]
        void SetAttributes(string sessionId, string objectIds, string[][] attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetAttributes", ReplyAction="http://www.selvano.com/ns/IService/SetAttributesResponse")]
        System.Threading.Tasks.Task SetAttributesAsync(string sessionId, string objectIds, string[][] attributes, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetSCMeasureValuesForModel", ReplyAction="http://www.selvano.com/ns/IService/SetSCMeasureValuesForModelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/SetSCMeasureValuesForModelSelvanoExceptionFault", Name="SelvanoException")]
        void SetSCMeasureValuesForModel(string sessionId, string model, string[][] values, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetSCMeasureValuesForModel", ReplyAction="http://www.selvano.com/ns/IService/SetSCMeasureValuesForModelResponse")]
        System.Threading.Tasks.Task SetSCMeasureValuesForModelAsync(string sessionId, string model, string[][] values, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetSCMeasureValuesForMeasure", ReplyAction="http://www.selvano.com/ns/IService/SetSCMeasureValuesForMeasureResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/SetSCMeasureValuesForMeasureSelvanoExceptionFault", Name="SelvanoException")]
        void SetSCMeasureValuesForMeasure(string sessionId, string measureId, string[][] values, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetSCMeasureValuesForMeasure", ReplyAction="http://www.selvano.com/ns/IService/SetSCMeasureValuesForMeasureResponse")]
        System.Threading.Tasks.Task SetSCMeasureValuesForMeasureAsync(string sessionId, string measureId, string[][] values, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetAccessLevel", ReplyAction="http://www.selvano.com/ns/IService/SetAccessLevelResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/SetAccessLevelSelvanoExceptionFault", Name="SelvanoException")]
        void SetAccessLevel(string sessionId, string objectIds, string userIds, Selvano.WebServices.BaseInterface.AccessLevel accessLevel, bool removeAccess, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetAccessLevel", ReplyAction="http://www.selvano.com/ns/IService/SetAccessLevelResponse")]
        System.Threading.Tasks.Task SetAccessLevelAsync(string sessionId, string objectIds, string userIds, Selvano.WebServices.BaseInterface.AccessLevel accessLevel, bool removeAccess, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetBinaryData", ReplyAction="http://www.selvano.com/ns/IService/SetBinaryDataResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/SetBinaryDataSelvanoExceptionFault", Name="SelvanoException")]
        void SetBinaryData(string sessionId, string objectIds, string attribute, Selvano.WebServices.BaseInterface.Objects.BinaryData value, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetBinaryData", ReplyAction="http://www.selvano.com/ns/IService/SetBinaryDataResponse")]
        System.Threading.Tasks.Task SetBinaryDataAsync(string sessionId, string objectIds, string attribute, Selvano.WebServices.BaseInterface.Objects.BinaryData value, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetBinaryDataAsStream", ReplyAction="http://www.selvano.com/ns/IService/SetBinaryDataAsStreamResponse")]
        string SetBinaryDataAsStream(System.IO.Stream stream);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/SetBinaryDataAsStream", ReplyAction="http://www.selvano.com/ns/IService/SetBinaryDataAsStreamResponse")]
        System.Threading.Tasks.Task<string> SetBinaryDataAsStreamAsync(System.IO.Stream stream);
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetBinaryData", ReplyAction="http://www.selvano.com/ns/IService/GetBinaryDataResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetBinaryDataSelvanoExceptionFault", Name="SelvanoException")]
        Selvano.WebServices.BaseInterface.Objects.BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetBinaryData", ReplyAction="http://www.selvano.com/ns/IService/GetBinaryDataResponse")]
        System.Threading.Tasks.Task<Selvano.WebServices.BaseInterface.Objects.BinaryData> GetBinaryDataAsync(string sessionId, string objectId, string attribute, string options);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetBinaryDataAsStream", ReplyAction="http://www.selvano.com/ns/IService/GetBinaryDataAsStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetBinaryDataAsStreamSelvanoExceptionFault", Name="SelvanoException")]
        System.IO.Stream GetBinaryDataAsStream(string sessionId, string objectId, string attribute, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetBinaryDataAsStream", ReplyAction="http://www.selvano.com/ns/IService/GetBinaryDataAsStreamResponse")]
        System.Threading.Tasks.Task<System.IO.Stream> GetBinaryDataAsStreamAsync(string sessionId, string objectId, string attribute, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetGraph", ReplyAction="http://www.selvano.com/ns/IService/GetGraphResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetGraphSelvanoExceptionFault", Name="SelvanoException")]
        Selvano.WebServices.BaseInterface.Objects.BinaryData GetGraph(string sessionId, string objectId, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetGraph", ReplyAction="http://www.selvano.com/ns/IService/GetGraphResponse")]
        System.Threading.Tasks.Task<Selvano.WebServices.BaseInterface.Objects.BinaryData> GetGraphAsync(string sessionId, string objectId, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetGraphAsStream", ReplyAction="http://www.selvano.com/ns/IService/GetGraphAsStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GetGraphAsStreamSelvanoExceptionFault", Name="SelvanoException")]
        System.IO.Stream GetGraphAsStream(string sessionId, string objectId, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GetGraphAsStream", ReplyAction="http://www.selvano.com/ns/IService/GetGraphAsStreamResponse")]
        System.Threading.Tasks.Task<System.IO.Stream> GetGraphAsStreamAsync(string sessionId, string objectId, string options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetObjectIds", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetObjectIdsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointGetObjectIdsSelvanoExceptionFault", Name="SelvanoException")]
        string[] PowerPointGetObjectIds(string sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetObjectIds", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetObjectIdsResponse")]
        System.Threading.Tasks.Task<string[]> PowerPointGetObjectIdsAsync(string sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointAddSlides", ReplyAction="http://www.selvano.com/ns/IService/PowerPointAddSlidesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointAddSlidesSelvanoExceptionFault", Name="SelvanoException")]
        void PowerPointAddSlides(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointAddSlides", ReplyAction="http://www.selvano.com/ns/IService/PowerPointAddSlidesResponse")]
        System.Threading.Tasks.Task PowerPointAddSlidesAsync(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetSlideshowAsStream", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetSlideshowAsStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointGetSlideshowAsStreamSelvanoExceptionFault", Name="SelvanoException")]
        System.IO.Stream PowerPointGetSlideshowAsStream(string sessionId, string slideshowId, string cultureInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetSlideshowAsStream", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetSlideshowAsStreamResponse")]
        System.Threading.Tasks.Task<System.IO.Stream> PowerPointGetSlideshowAsStreamAsync(string sessionId, string slideshowId, string cultureInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointIsBinaryValidFile", ReplyAction="http://www.selvano.com/ns/IService/PowerPointIsBinaryValidFileResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointIsBinaryValidFileSelvanoExceptionFault", Name="SelvanoException")]
        bool PowerPointIsBinaryValidFile(string sessionId, string slideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointIsBinaryValidFile", ReplyAction="http://www.selvano.com/ns/IService/PowerPointIsBinaryValidFileResponse")]
        System.Threading.Tasks.Task<bool> PowerPointIsBinaryValidFileAsync(string sessionId, string slideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetSlideAmount", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetSlideAmountResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointGetSlideAmountSelvanoExceptionFault", Name="SelvanoException")]
        int PowerPointGetSlideAmount(string sessionId, string slideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetSlideAmount", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetSlideAmountResponse")]
        System.Threading.Tasks.Task<int> PowerPointGetSlideAmountAsync(string sessionId, string slideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetPreviewImageAsStream", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetPreviewImageAsStreamResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointGetPreviewImageAsStreamSelvanoExceptionFault", Name="SelvanoException")]
        System.IO.Stream PowerPointGetPreviewImageAsStream(string sessionId, string slideshowId, int slideIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointGetPreviewImageAsStream", ReplyAction="http://www.selvano.com/ns/IService/PowerPointGetPreviewImageAsStreamResponse")]
        System.Threading.Tasks.Task<System.IO.Stream> PowerPointGetPreviewImageAsStreamAsync(string sessionId, string slideshowId, int slideIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointEmptySlideshow", ReplyAction="http://www.selvano.com/ns/IService/PowerPointEmptySlideshowResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointEmptySlideshowSelvanoExceptionFault", Name="SelvanoException")]
        void PowerPointEmptySlideshow(string sessionId, string slideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointEmptySlideshow", ReplyAction="http://www.selvano.com/ns/IService/PowerPointEmptySlideshowResponse")]
        System.Threading.Tasks.Task PowerPointEmptySlideshowAsync(string sessionId, string slideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointRemoveSlides", ReplyAction="http://www.selvano.com/ns/IService/PowerPointRemoveSlidesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointRemoveSlidesSelvanoExceptionFault", Name="SelvanoException")]
        void PowerPointRemoveSlides(string sessionId, string slideshowId, int[] slideList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointRemoveSlides", ReplyAction="http://www.selvano.com/ns/IService/PowerPointRemoveSlidesResponse")]
        System.Threading.Tasks.Task PowerPointRemoveSlidesAsync(string sessionId, string slideshowId, int[] slideList);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointMoveSlides", ReplyAction="http://www.selvano.com/ns/IService/PowerPointMoveSlidesResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointMoveSlidesSelvanoExceptionFault", Name="SelvanoException")]
        void PowerPointMoveSlides(string sessionId, string slideshowId, int[] slideList, int targetIdx);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointMoveSlides", ReplyAction="http://www.selvano.com/ns/IService/PowerPointMoveSlidesResponse")]
        System.Threading.Tasks.Task PowerPointMoveSlidesAsync(string sessionId, string slideshowId, int[] slideList, int targetIdx);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointAppendSlideshows", ReplyAction="http://www.selvano.com/ns/IService/PowerPointAppendSlideshowsResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/PowerPointAppendSlideshowsSelvanoExceptionFault", Name="SelvanoException")]
        void PowerPointAppendSlideshows(string sessionId, string toSlideshowId, string fromSlideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/PowerPointAppendSlideshows", ReplyAction="http://www.selvano.com/ns/IService/PowerPointAppendSlideshowsResponse")]
        System.Threading.Tasks.Task PowerPointAppendSlideshowsAsync(string sessionId, string toSlideshowId, string fromSlideshowId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GenerateWordReport", ReplyAction="http://www.selvano.com/ns/IService/GenerateWordReportResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/GenerateWordReportSelvanoExceptionFault", Name="SelvanoException")]
        void GenerateWordReport(string sessionId, string templateId, int reportingFileType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/GenerateWordReport", ReplyAction="http://www.selvano.com/ns/IService/GenerateWordReportResponse")]
        System.Threading.Tasks.Task GenerateWordReportAsync(string sessionId, string templateId, int reportingFileType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/Authenticate", ReplyAction="http://www.selvano.com/ns/IService/AuthenticateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/AuthenticateSelvanoExceptionFault", Name="SelvanoException")]
        string Authenticate(string logOnName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/Authenticate", ReplyAction="http://www.selvano.com/ns/IService/AuthenticateResponse")]
        System.Threading.Tasks.Task<string> AuthenticateAsync(string logOnName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/AuthenticateAndCheckLicense", ReplyAction="http://www.selvano.com/ns/IService/AuthenticateAndCheckLicenseResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/AuthenticateAndCheckLicenseSelvanoExceptionFault", Name="SelvanoException")]
        string AuthenticateAndCheckLicense(string logOnName, string password, int productBitIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/AuthenticateAndCheckLicense", ReplyAction="http://www.selvano.com/ns/IService/AuthenticateAndCheckLicenseResponse")]
        System.Threading.Tasks.Task<string> AuthenticateAndCheckLicenseAsync(string logOnName, string password, int productBitIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CheckLicense", ReplyAction="http://www.selvano.com/ns/IService/CheckLicenseResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/CheckLicenseSelvanoExceptionFault", Name="SelvanoException")]
        bool CheckLicense(Selvano.WebServices.BaseInterface.Constant.FeatureLicense productIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/CheckLicense", ReplyAction="http://www.selvano.com/ns/IService/CheckLicenseResponse")]
        System.Threading.Tasks.Task<bool> CheckLicenseAsync(Selvano.WebServices.BaseInterface.Constant.FeatureLicense productIndex);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/LocalizeText", ReplyAction="http://www.selvano.com/ns/IService/LocalizeTextResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/LocalizeTextSelvanoExceptionFault", Name="SelvanoException")]
        string LocalizeText(string sessionId, string text, string cultureInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/LocalizeText", ReplyAction="http://www.selvano.com/ns/IService/LocalizeTextResponse")]
        System.Threading.Tasks.Task<string> LocalizeTextAsync(string sessionId, string text, string cultureInfo);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/LogOff", ReplyAction="http://www.selvano.com/ns/IService/LogOffResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Selvano.WebServices.BaseInterface.SelvanoException), Action="http://www.selvano.com/ns/IService/LogOffSelvanoExceptionFault", Name="SelvanoException")]
        void LogOff(string sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.selvano.com/ns/IService/LogOff", ReplyAction="http://www.selvano.com/ns/IService/LogOffResponse")]
        System.Threading.Tasks.Task LogOffAsync(string sessionId);
    }
}
