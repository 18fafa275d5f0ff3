/*
 * Declares the WCF contract of the ProcessGuide web service. Most operations are JSON POSTs
 * through WebInvoke, while the stream downloads, LogOff and GetSessionStatus are GETs through
 * WebGet, whose arguments arrive in the query string. Every operation except Authenticate,
 * AuthenticateAndCheckLicense, CheckLicense and SetBinaryDataAsStream takes a sessionId first, so
 * each call names its session explicitly, and SessionMode.Allowed leaves a WCF transport session
 * optional. All operations but SetBinaryDataAsStream declare SelvanoException as a fault contract,
 * so failures reach clients as typed faults. The ServiceKnownType list lets the serializer
 * recognise those object types wherever a signature names a more general type.
 */
using System.ServiceModel;
using System.IO;
using System.ServiceModel.Web;
using System.Collections.Generic;
using Selvano.WebServices.BaseInterface.Objects;
using static Selvano.Utils.RemoteAuthenticationTypes;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// The interface for SELVANO ProcessGuide web service.
    /// </summary>
    [ServiceContract(Namespace = "http://www.selvano.com/ns/", SessionMode = SessionMode.Allowed)]
    [ServiceKnownType(typeof(GenericElement))]
    [ServiceKnownType(typeof(ValueElement))]
    [ServiceKnownType(typeof(ResultSet))]
    [ServiceKnownType(typeof(ResultObject))]
    [ServiceKnownType(typeof(Element))]
    [ServiceKnownType(typeof(Property))]
    public interface IService
    {
        #region Objectspace
        
        /// <summary>
        /// Takes the same six arguments as QueryObjects but returns the whole result as one string
        /// instead of a serialized ResultSet.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string QueryObjectsAsXml(string sessionId, string query, string criteria, string sortBy, string attributes, string options);

        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ResultSet QueryObjects(string sessionId, string query, string criteria, string sortBy, string attributes, string options);

        /// <summary>
        /// Same query arguments as QueryObjects minus attributes, since only identifiers come back,
        /// as a sequence of strings.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<string> QueryObjectIds(string sessionId, string query, string criteria, string sortBy, string options);

        /// <summary>
        /// Reads one attribute of one object and returns its value as a string;
        /// GetAttributesAsStringDictionary is the multi-attribute form.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetAttributeAsString(string sessionId, string objectId, string attribute, string options);

        /// <summary>
        /// The core counterpart in IWebServiceCore also takes a triggering user id; here the caller
        /// is identified only by sessionId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string PerformObjectOperation(string sessionId, string objectId, string operation, string options);

        /// <summary>
        /// Several attribute names travel in one string, and the values come back as key/value
        /// pairs, which serialize as a list of pairs rather than as one JSON object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        IEnumerable<KeyValuePair<string, string>> GetAttributesAsStringDictionary(string sessionId, string objectId, string attributes, string options);
        
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetPortalUrl(string sessionId, string objectId, string viewName, string options);
        #endregion

        #region ObjectOperations
        /// <summary>
        /// Each inner array of attributes is a pair, with a name at index 0 and a value expression
        /// at index 1, the shape documented on IWebServiceCore.CreateObject.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string CreateObject(string sessionId, string namespaceId, string objectTypeName, string name, string parentIds, string[][] attributes, string options);

        /// <summary>
        /// objectIds and parentIds are single strings that can each name several objects;
        /// attributes uses the same name/expression pairs as CreateObject.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string CreateCopy(string sessionId, string objectIds, string parentIds, string[][] attributes, string options);

        /// <summary>
        /// Target and workflow are both passed as strings, and the ticket is created within the
        /// caller's session.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string CreateWorkflowTicket(string sessionId, string targetId, string workflowId, string options);

        /// <summary>
        /// Returns nothing, so a failed deletion is reported to the client only through a
        /// SelvanoException fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void DeleteObject(string sessionId, string objectIds, string options);

        #endregion

        #region Relationship operations

        /// <summary>
        /// Same parameters as RemoveReference: the reference attribute is named as a string, and
        /// both source and target ids are strings that can name several objects.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void AddReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);

        /// <summary>
        /// Counterpart of AddReference with an identical signature.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void RemoveReference(string sessionId, string objectIds, string referenceAttribute, string targetObjectIds, string options);

        #endregion

        #region Value operations

        /// <summary>
        /// Sets one attribute from a single name and value string on each object in objectIds.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SetAttribute(string sessionId, string objectIds, string attribute, string value, string options);

        /// <summary>
        /// Multi-attribute form of SetAttribute, taking name/expression pairs in the same
        /// inner-array shape as CreateObject.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SetAttributes(string sessionId, string objectIds, string[][] attributes, string options);

        /// <summary>
        /// Takes values in the same string[][] shape as SetSCMeasureValuesForMeasure, but addresses
        /// them by model instead of by measure id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SetSCMeasureValuesForModel(string sessionId, string model, string[][] values, string options);

        /// <summary>
        /// Like SetSCMeasureValuesForModel, but the values are addressed to the measure named by
        /// measureId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SetSCMeasureValuesForMeasure(string sessionId, string measureId, string[][] values, string options);

        /// <summary>
        /// Object and user ids are both strings, so one call can cover several objects and users;
        /// removeAccess travels as a plain boolean next to the level.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SetAccessLevel(string sessionId, string objectIds, string userIds, AccessLevel accessLevel, bool removeAccess, string options);

        #endregion

        #region BinaryData operations

        /// <summary>
        /// Sends the BinaryData value inside the JSON request body, alongside the other arguments.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void SetBinaryData(string sessionId, string objectIds, string attribute, BinaryData value, string options);

        /// <summary>
        /// A lone Stream parameter receives the raw request body, so nothing here is JSON-decoded.
        /// Unlike its neighbours, this operation declares no fault contract and answers in XML.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Xml)]
        string SetBinaryDataAsStream(Stream stream);

        /// <summary>
        /// Returns the BinaryData as a serialized JSON object; GetBinaryDataAsStream takes the same
        /// arguments over GET.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BinaryData GetBinaryData(string sessionId, string objectId, string attribute, string options);

        /// <summary>
        /// A returned Stream is written as the raw response body, so ResponseFormat does not shape
        /// the bytes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebGet(RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        Stream GetBinaryDataAsStream(string sessionId, string objectId, string attribute, string options);

        /// <summary>
        /// Returns the graph wrapped in BinaryData over POST, while GetGraphAsStream delivers it as
        /// a raw body over GET.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        BinaryData GetGraph(string sessionId, string objectId, string options);

        /// <summary>
        /// GET form of GetGraph, with objectId and options passed in the query string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream GetGraphAsStream(string sessionId, string objectId, string options);

        #endregion
       
        #region PowerPoint operations

        /// <summary>
        /// Needs only the session id, and answers with a plain string array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string[] PowerPointGetObjectIds(string sessionId);

        /// <summary>
        /// Unlike the other operations, options here is a string array, passed next to the objects
        /// and types arrays.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PowerPointAddSlides(string sessionId, string slideshowId, string templateId, string[] objects, string[] types, string[] options);

        /// <summary>
        /// Culture is passed as a string in the query string, and the slideshow comes back as a raw
        /// response stream.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream PowerPointGetSlideshowAsStream(string sessionId, string slideshowId, string cultureInfo);

        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool PowerPointIsBinaryValidFile(string sessionId, string slideshowId);

        /// <summary>
        /// Returns the count as a plain integer in the JSON response.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        int PowerPointGetSlideAmount(string sessionId, string slideshowId);

        /// <summary>
        /// Selects the slide by an integer index and streams the image as the raw response body.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebGet(RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream PowerPointGetPreviewImageAsStream(string sessionId, string slideshowId, int slideIndex);

        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PowerPointEmptySlideshow(string sessionId, string slideshowId);

        /// <summary>
        /// Slides are selected by the integers in slideList.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PowerPointRemoveSlides(string sessionId, string slideshowId, int[] slideList);

        /// <summary>
        /// Takes the same slideList as PowerPointRemoveSlides, plus a single integer targetIdx.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PowerPointMoveSlides(string sessionId, string slideshowId, int[] slideList, int targetIdx);

        /// <summary>
        /// Both slideshows are identified by string ids within one session.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void PowerPointAppendSlideshows(string sessionId, string toSlideshowId, string fromSlideshowId);

        #endregion

        #region Word report operations

        /// <summary>
        /// The file type is passed as an integer, and the operation returns nothing.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void GenerateWordReport(string sessionId, string templateId, int reportingFileType);

        #endregion

        #region Authentication & session

        /// <summary>
        /// Takes the log-on name and password in the JSON POST body; no session id is needed.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string Authenticate(string logOnName, string password);

        /// <summary>
        /// Adds an integer productBitIndex to the credentials of Authenticate.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string AuthenticateAndCheckLicense(string logOnName, string password, int productBitIndex);

        /// <summary>
        /// Takes neither credentials nor a session id, only a Constant.FeatureLicense value.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool CheckLicense(Constant.FeatureLicense productIndex);

        /// <summary>
        /// Culture is passed as a string, as in PowerPointGetSlideshowAsStream.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string LocalizeText(string sessionId, string text, string cultureInfo);

        /// <summary>
        /// Pairs the session id with a remote address and returns a SessionAuthenticationResult
        /// object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SessionAuthenticationResult AuthenticateSession(string sessionId, string remoteAddr);

        /// <summary>
        /// As a WebGet, it takes the session id from the query string and returns no body.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        void LogOff(string sessionId);

        /// <summary>
        /// Like AuthenticateSession, it pairs the session id with an address, here over GET.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SelvanoException))]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SessionStatusResult GetSessionStatus(string sessionId, string ipAddress);

        #endregion
    }
}
