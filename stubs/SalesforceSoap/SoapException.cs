// Stand-in for System.Web.Services.Protocols.SoapException (ASMX client, not on .NET 10): a SOAP fault with its fault code.
using System.Xml;

namespace System.Web.Services.Protocols
{
    public class SoapException : Exception
    {
        public XmlQualifiedName Code { get; }

        public SoapException(string message, XmlQualifiedName code) : base(message)
        {
            Code = code;
        }
    }
}
