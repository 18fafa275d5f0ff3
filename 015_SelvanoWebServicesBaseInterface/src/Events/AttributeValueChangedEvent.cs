using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface.Events
{
    /// <summary>
    /// Sent to <see cref="IServiceCallback.OnAttributeValueChangedEvent"/> when an attribute of objects changes.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class AttributeValueChangedEvent
    {
    }
}
