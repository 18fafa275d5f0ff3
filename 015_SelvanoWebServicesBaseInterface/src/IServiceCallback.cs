/*
 * One-way event callbacks pushed to subscribers, which IWebServiceCore registers and removes
 * through AddEventSubscriber and RemoveEventSubscriber.
 */
using System.ServiceModel;
using Selvano.WebServices.BaseInterface.Events;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// Callback interface for web service events.
    /// </summary>
    public interface IServiceCallback
    {
        /// <summary>
        /// Being one-way, the service sends the event without waiting for any reply from the
        /// subscriber.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnObjectsChangedEvent(ObjectsChangedEvent data);

        [OperationContract(IsOneWay = true)]
        void OnAttributeValueChangedEvent(AttributeValueChangedEvent data);
    }
}
