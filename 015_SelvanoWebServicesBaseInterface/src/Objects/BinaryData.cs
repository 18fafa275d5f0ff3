using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface.Objects
{
    /// <summary>
    /// Content of a binary attribute (a file or an image) with its file name and content type.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class BinaryData
    {
        public BinaryData(byte[] content, string fileName, string contentType)
        {
            Content = content;
            FileName = fileName;
            ContentType = contentType;
        }

        [DataMember]
        public byte[] Content { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string ContentType { get; set; }
    }
}
