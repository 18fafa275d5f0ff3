namespace Selvano.WebServices.Client.SelvanoDuplexService {
    using Selvano.WebServices.BaseInterface;
    using Selvano.WebServices.BaseInterface.Constant;
    using Selvano.WebServices.BaseInterface.Objects;
    using System.Collections.Generic;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class DuplexServiceClient : System.ServiceModel.DuplexClientBase<Selvano.WebServices.Client.SelvanoDuplexService.IDuplexService>, Selvano.WebServices.Client.SelvanoDuplexService.IDuplexService {
        
        public DuplexServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public DuplexServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public DuplexServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public DuplexServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public DuplexServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public string QueryObjectsAsXml(string sessionId, string query, string criteria, string sortBy, string attributes, string options) {
            return base.Channel.QueryObjectsAsXml(sessionId, query, criteria, sortBy, attributes, options);
        }

        public System.Threading.Tasks.Task<string> QueryObjectsAsXmlAsync(string sessionId, string query, string criteria, string sortBy, string attributes, string options) {
            return base.Channel.QueryObjectsAsXmlAsync(sessionId, query, criteria, sortBy, attributes, options);
        }

        public ResultSet QueryObjects(string sessionId, string query, string criteria, string sortBy, string attributes, string options) {
            return base.Channel.QueryObjects(sessionId, query, criteria, sortBy, attributes, options);
        }

        public System.Threading.Tasks.Task<ResultSet> QueryObjectsAsync(string sessionId, string query, string criteria, string sortBy, string attributes, string options) {
            return base.Channel.QueryObjectsAsync(sessionId, query, criteria, sortBy, attributes, options);
        }

        public string[] QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options) {
            return base.Channel.QueryObjectIds(sessionId, query, criteria, sortBy, options);
        }

        public System.Threading.Tasks.Task<string[]> QueryObjectIdsAsync(string sessionId, string query, string criteria, string sortBy, string options) {
            return base.Channel.QueryObjectIdsAsync(sessionId, query, criteria, sortBy, options);
        }

        public string GetAttributeAsString(string sessionId, string objectId, string attribute, string options) {
            return base.Channel.GetAttributeAsString(sessionId, objectId, attribute, options);
        }
        
        public System.Threading.Tasks.Task<string> GetAttributeAsStringAsync(string sessionId, string objectId, string attribute, string options) {
            return base.Channel.GetAttributeAsStringAsync(sessionId, objectId, attribute, options);
        }
        
        public string PerformObjectOperation(string sessionId, string objectId, string operation, string options) {
            return base.Channel.PerformObjectOperation(sessionId, objectId, operation, options);
        }
        
        public System.Threading.Tasks.Task<string> PerformObjectOperationAsync(string sessionId, string objectId, string operation, string options) {
            return base.Channel.PerformObjectOperationAsync(sessionId, objectId, operation, options);
        }
        
        public System.Collections.Generic.KeyValuePair<string, string>[] GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options) {
            return base.Channel.GetAttributesAsStringDictionary(sessionId, objectId, attributes, options);
        }
        
        public System.Threading.Tasks.Task<System.Collections.Generic.KeyValuePair<string, string>[]> GetAttributesAsStringDictionaryAsync(string sessionId, string objectId, string attributes, string options) {
            return base.Channel.GetAttributesAsStringDictionaryAsync(sessionId, objectId, attributes, options);
        }
        
        public string GetPortalUrl(string sessionId, string objectId, string viewName, string options) {
            return base.Channel.GetPortalUrl(sessionId, objectId, viewName, options);
        }
        
        public System.Threading.Tasks.Task<string> GetPortalUrlAsync(string sessionId, string objectId, string viewName, string options) {
            return base.Channel.GetPortalUrlAsync(sessionId, objectId, viewName, options);
        }
        
        public string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options) {
            return base.Channel.CreateObject(sessionId, namespaceId, objectTypeName, name, parentIds, attributes, options);
        }
        
        public System.Threading.Tasks.Task<string> CreateObjectAsync(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options) {
            return base.Channel.CreateObjectAsync(sessionId, namespaceId, objectTypeName, name, parentIds, attributes, options);
        }
        
        public string CreateCopy(string sessionId, string objectIds, string parentIds, string[][] attributes, string options) {
            return base.Channel.CreateCopy(sessionId, objectIds, parentIds, attributes, options);
        }
        
        public System.Threading.Tasks.Task<string> CreateCopyAsync(string sessionId, string objectIds, string parentIds, string[][] attributes, string options) {
            return base.Channel.CreateCopyAsync(sessionId, objectIds, parentIds, attributes, options);
        }
        
        public string CreateWorkflowTicket(string sessionId, string targetId, string workflowId, string options) {
            return base.Channel.CreateWorkflowTicket(sessionId, targetId, workflowId, options);
        }
        
        public System.Threading.Tasks.Task<string> CreateWorkflowTicketAsync(string sessionId, string targetId, string workflowId, string options) {
            return base.Channel.CreateWorkflowTicketAsync(sessionId, targetId, workflowId, options);
        }
        
        public void DeleteObject(string sessionId, string objectIds, string options) {
            base.Channel.DeleteObject(sessionId, objectIds, options);
        }
        
        public System.Threading.Tasks.Task DeleteObjectAsync(string sessionId, string objectIds, string options) {
            return base.Channel.DeleteObjectAsync(sessionId, objectIds, options);
        }
        
        public void AddReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options) {
            base.Channel.AddReference(sessionId, objectIds, referenceAttribute, targetObjectIds, options);
        }
        
        public System.Threading.Tasks.Task AddReferenceAsync(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options) {
            return base.Channel.AddReferenceAsync(sessionId, objectIds, referenceAttribute, targetObjectIds, options);
        }
        
        public void RemoveReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options) {
            base.Channel.RemoveReference(sessionId, objectIds, referenceAttribute, targetObjectIds, options);
        }
        
        public System.Threading.Tasks.Task RemoveReferenceAsync(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options) {
            return base.Channel.RemoveReferenceAsync(sessionId, objectIds, referenceAttribute, targetObjectIds, options);
        }
        
        public void SetAttribute(string sessionId, string objectIds, string attribute, string value, string options) {
            base.Channel.SetAttribute(sessionId, objectIds, attribute, value, options);
        }
        
        public System.Threading.Tasks.Task SetAttributeAsync(string sessionId, string objectIds, string attribute, string value, string options) {
            return base.Channel.SetAttributeAsync(sessionId, objectIds, attribute, value, options);
        }
        
        public void SetAttributes(string sessionId, string objectIds, string[][] attributes, string options) {
            base.Channel.SetAttributes(sessionId, objectIds, attributes, options);
        }
        
        public System.Threading.Tasks.Task SetAttributesAsync(string sessionId, string objectIds, string[][] attributes, string options) {
            return base.Channel.SetAttributesAsync(sessionId, objectIds, attributes, options);
        }
        
        public void SetSCMeasureValuesForModel(string sessionId, string model, string[][] values, string options) {
            base.Channel.SetSCMeasureValuesForModel(sessionId, model, values, options);
        }
        
        public System.Threading.Tasks.Task SetSCMeasureValuesForModelAsync(string sessionId, string model, string[][] values, string options) {
            return base.Channel.SetSCMeasureValuesForModelAsync(sessionId, model, values, options);
        }
        
        public void SetSCMeasureValuesForMeasure(string sessionId, string measureId, string[][] values, string options) {
            base.Channel.SetSCMeasureValuesForMeasure(sessionId, measureId, values, options);
        }
        
        public System.Threading.Tasks.Task SetSCMeasureValuesForMeasureAsync(string sessionId, string measureId, string[][] values, string options) {
            return base.Channel.SetSCMeasureValuesForMeasureAsync(sessionId, measureId, values, options);
        }
        
        public void SetAccessLevel(string sessionId, string objectIds, string userIds, AccessLevel accessLevel, bool removeAccess, string options) {
            base.Channel.SetAccessLevel(sessionId, objectIds, userIds, accessLevel, removeAccess, options);
        }
        
        public System.Threading.Tasks.Task SetAccessLevelAsync(string sessionId, string objectIds, string userIds, AccessLevel accessLevel, bool removeAccess, string options) {
            return base.Channel.SetAccessLevelAsync(sessionId, objectIds, userIds, accessLevel, removeAccess, options);
        }
        
        public void SetBinaryData(string sessionId, string objectIds, string attribute, BinaryData value, string options) {
            base.Channel.SetBinaryData(sessionId, objectIds, attribute, value, options);
        }
        
        public System.Threading.Tasks.Task SetBinaryDataAsync(string sessionId, string objectIds, string attribute, BinaryData value, string options) {
            return base.Channel.SetBinaryDataAsync(sessionId, objectIds, attribute, value, options);
        }
        
        public string SetBinaryDataAsStream(System.IO.Stream stream) {
            return base.Channel.SetBinaryDataAsStream(stream);
        }
        
        public System.Threading.Tasks.Task<string> SetBinaryDataAsStreamAsync(System.IO.Stream stream) {
            return base.Channel.SetBinaryDataAsStreamAsync(stream);
        }
        
        public BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options) {
            return base.Channel.GetBinaryData(sessionId, objectId, attribute, options);
        }
        
        public System.Threading.Tasks.Task<BinaryData> GetBinaryDataAsync(string sessionId, string objectId, string attribute, string options) {
            return base.Channel.GetBinaryDataAsync(sessionId, objectId, attribute, options);
        }
        
        public System.IO.Stream GetBinaryDataAsStream(string sessionId, string objectId, string attribute, string options) {
            return base.Channel.GetBinaryDataAsStream(sessionId, objectId, attribute, options);
        }
        
        public System.Threading.Tasks.Task<System.IO.Stream> GetBinaryDataAsStreamAsync(string sessionId, string objectId, string attribute, string options) {
            return base.Channel.GetBinaryDataAsStreamAsync(sessionId, objectId, attribute, options);
        }
        
        public BinaryData GetGraph(string sessionId, string objectId, string options) {
            return base.Channel.GetGraph(sessionId, objectId, options);
        }
        
        public System.Threading.Tasks.Task<BinaryData> GetGraphAsync(string sessionId, string objectId, string options) {
            return base.Channel.GetGraphAsync(sessionId, objectId, options);
        }
        
        public System.IO.Stream GetGraphAsStream(string sessionId, string objectId, string options) {
            return base.Channel.GetGraphAsStream(sessionId, objectId, options);
        }
        
        public System.Threading.Tasks.Task<System.IO.Stream> GetGraphAsStreamAsync(string sessionId, string objectId, string options) {
            return base.Channel.GetGraphAsStreamAsync(sessionId, objectId, options);
        }
        
        public string[] PowerPointGetObjectIds(string sessionId) {
            return base.Channel.PowerPointGetObjectIds(sessionId);
        }
        
        public System.Threading.Tasks.Task<string[]> PowerPointGetObjectIdsAsync(string sessionId) {
            return base.Channel.PowerPointGetObjectIdsAsync(sessionId);
        }
        
        public void PowerPointAddSlides(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options) {
            base.Channel.PowerPointAddSlides(sessionId, slideshowId, templateId, objects, types, options);
        }
        
        public System.Threading.Tasks.Task PowerPointAddSlidesAsync(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options) {
            return base.Channel.PowerPointAddSlidesAsync(sessionId, slideshowId, templateId, objects, types, options);
        }
        
        public System.IO.Stream PowerPointGetSlideshowAsStream(string sessionId, string slideshowId, string cultureInfo) {
            return base.Channel.PowerPointGetSlideshowAsStream(sessionId, slideshowId, cultureInfo);
        }
        
        public System.Threading.Tasks.Task<System.IO.Stream> PowerPointGetSlideshowAsStreamAsync(string sessionId, string slideshowId, string cultureInfo) {
            return base.Channel.PowerPointGetSlideshowAsStreamAsync(sessionId, slideshowId, cultureInfo);
        }
        
        public bool PowerPointIsBinaryValidFile(string sessionId, string slideshowId) {
            return base.Channel.PowerPointIsBinaryValidFile(sessionId, slideshowId);
        }
        
        public System.Threading.Tasks.Task<bool> PowerPointIsBinaryValidFileAsync(string sessionId, string slideshowId) {
            return base.Channel.PowerPointIsBinaryValidFileAsync(sessionId, slideshowId);
        }
        
        public int PowerPointGetSlideAmount(string sessionId, string slideshowId) {
            return base.Channel.PowerPointGetSlideAmount(sessionId, slideshowId);
        }
        
        public System.Threading.Tasks.Task<int> PowerPointGetSlideAmountAsync(string sessionId, string slideshowId) {
            return base.Channel.PowerPointGetSlideAmountAsync(sessionId, slideshowId);
        }
        
        public System.IO.Stream PowerPointGetPreviewImageAsStream(string sessionId, string slideshowId, int slideIndex) {
            return base.Channel.PowerPointGetPreviewImageAsStream(sessionId, slideshowId, slideIndex);
        }
        
        public System.Threading.Tasks.Task<System.IO.Stream> PowerPointGetPreviewImageAsStreamAsync(string sessionId, string slideshowId, int slideIndex) {
            return base.Channel.PowerPointGetPreviewImageAsStreamAsync(sessionId, slideshowId, slideIndex);
        }
        
        public void PowerPointEmptySlideshow(string sessionId, string slideshowId) {
            base.Channel.PowerPointEmptySlideshow(sessionId, slideshowId);
        }
        
        public System.Threading.Tasks.Task PowerPointEmptySlideshowAsync(string sessionId, string slideshowId) {
            return base.Channel.PowerPointEmptySlideshowAsync(sessionId, slideshowId);
        }
        
        public void PowerPointRemoveSlides(string sessionId, string slideshowId, int[] slideList) {
            base.Channel.PowerPointRemoveSlides(sessionId, slideshowId, slideList);
        }
        
        public System.Threading.Tasks.Task PowerPointRemoveSlidesAsync(string sessionId, string slideshowId, int[] slideList) {
            return base.Channel.PowerPointRemoveSlidesAsync(sessionId, slideshowId, slideList);
        }
        
        public void PowerPointMoveSlides(string sessionId, string slideshowId, int[] slideList, int targetIdx) {
            base.Channel.PowerPointMoveSlides(sessionId, slideshowId, slideList, targetIdx);
        }
        
        public System.Threading.Tasks.Task PowerPointMoveSlidesAsync(string sessionId, string slideshowId, int[] slideList, int targetIdx) {
            return base.Channel.PowerPointMoveSlidesAsync(sessionId, slideshowId, slideList, targetIdx);
        }
        
        public void PowerPointAppendSlideshows(string sessionId, string toSlideshowId, string fromSlideshowId) {
            base.Channel.PowerPointAppendSlideshows(sessionId, toSlideshowId, fromSlideshowId);
        }
        
        public System.Threading.Tasks.Task PowerPointAppendSlideshowsAsync(string sessionId, string toSlideshowId, string fromSlideshowId) {
            return base.Channel.PowerPointAppendSlideshowsAsync(sessionId, toSlideshowId, fromSlideshowId);
        }

        public void GenerateWordReport(string sessionId, string templateId, int reportingFileType) {
            base.Channel.GenerateWordReport(sessionId, templateId, reportingFileType);
        }

        public System.Threading.Tasks.Task GenerateWordReportAsync(string sessionId, string templateId, int reportingFileType) {
            return base.Channel.GenerateWordReportAsync(sessionId, templateId, reportingFileType);
        }

        public string Authenticate(string logOnName, string password) {
            return base.Channel.Authenticate(logOnName, password);
        }
        
        public System.Threading.Tasks.Task<string> AuthenticateAsync(string logOnName, string password) {
            return base.Channel.AuthenticateAsync(logOnName, password);
        }
        
        public string AuthenticateAndCheckLicense(string logOnName, string password, int productBitIndex) {
            return base.Channel.AuthenticateAndCheckLicense(logOnName, password, productBitIndex);
        }
        
        public System.Threading.Tasks.Task<string> AuthenticateAndCheckLicenseAsync(string logOnName, string password, int productBitIndex) {
            return base.Channel.AuthenticateAndCheckLicenseAsync(logOnName, password, productBitIndex);
        }
        
        public bool CheckLicense(FeatureLicense productIndex) {
            return base.Channel.CheckLicense(productIndex);
        }
        
        public System.Threading.Tasks.Task<bool> CheckLicenseAsync(FeatureLicense productIndex) {
            return base.Channel.CheckLicenseAsync(productIndex);
        }
        
        public string LocalizeText(string sessionId, string text, string cultureInfo) {
            return base.Channel.LocalizeText(sessionId, text, cultureInfo);
        }
        
        public System.Threading.Tasks.Task<string> LocalizeTextAsync(string sessionId, string text, string cultureInfo) {
            return base.Channel.LocalizeTextAsync(sessionId, text, cultureInfo);
        }
        
        public void LogOff(string sessionId) {
            base.Channel.LogOff(sessionId);
        }
        
        public System.Threading.Tasks.Task LogOffAsync(string sessionId) {
            return base.Channel.LogOffAsync(sessionId);
        }
    }
}
