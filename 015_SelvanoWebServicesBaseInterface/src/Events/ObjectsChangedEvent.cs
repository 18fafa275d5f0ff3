using System.Runtime.Serialization;

namespace Selvano.WebServices.BaseInterface.Events
{
    /// <summary>
    /// Sent to <see cref="IServiceCallback.OnObjectsChangedEvent"/> when objects change.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ObjectsChangedEvent
    {
    }
}
