// Stand-in for the Salesforce SOAP web reference (partner API): no Salesforce server is reached here, so the login is refused and no call serves data.
using System.Web.Services.Protocols;
using System.Xml;

namespace Selvano.Utils.SalesForceWebReference
{
    public class SforceService : IDisposable
    {
        public int Timeout { get; set; }
        public string Url { get; set; }
        public QueryOptions QueryOptionsValue { get; set; }
        public SessionHeader SessionHeaderValue { get; set; }

        /// <summary>
        /// Login and every other call here throw a SoapException with the Client fault code,
        /// whereas the generated proxy sends the SOAP request to Url, so no session, query result
        /// or description is ever returned.
        /// </summary>
        public LoginResult login(string username, string password) => throw NotReached();
        public void logout() => throw NotReached();
        public QueryResult query(string queryString) => throw NotReached();
        public QueryResult queryAll(string queryString) => throw NotReached();
        public QueryResult queryMore(string queryLocator) => throw NotReached();
        public DescribeSObjectResult describeSObject(string sObjectType) => throw NotReached();

        private SoapException NotReached()
        {
            return new SoapException($"No Salesforce SOAP client in this build: {Url} is not reached.", new XmlQualifiedName("Client", "http://schemas.xmlsoap.org/soap/envelope/"));
        }

        public void Dispose()
        {
        }
    }

    public class LoginResult
    {
        public bool passwordExpired;
        public string serverUrl;
        public string sessionId;
    }

    public class SessionHeader
    {
        public string sessionId;
    }

    public class QueryOptions
    {
        public int batchSize;
        public bool batchSizeSpecified;
    }

    public class QueryResult
    {
        public bool done;
        public string queryLocator;
        public sObject[] records;
        public int size;
    }

    public class sObject
    {
        public XmlElement[] Any;
    }

    public class DescribeSObjectResult
    {
        public Field[] fields;
    }

    public class Field
    {
        public int byteLength;
        public string label;
        public string name;
        public string[] referenceTo;
        public string relationshipName;
        public soapType soapType;
        public fieldType type;
    }

    public enum soapType
    {
        tnsID, xsdbase64Binary, xsdboolean, xsddouble, xsdint, xsdstring, xsddate, xsddateTime, xsdtime, xsdanyType
    }

    public enum fieldType
    {
        @string, picklist, multipicklist, combobox, reference, base64, boolean, currency, textarea, @int, @double, percent, phone, id,
        date, datetime, time, url, email, encryptedstring, datacategorygroupreference, location, anyType
    }
}
