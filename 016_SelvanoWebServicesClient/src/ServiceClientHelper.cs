using System.ServiceModel;

namespace Selvano.WebServices.Client {

    /// <summary>
    /// Helpers for clients made by <see cref="WebServicesClientFactory"/>.
    /// </summary>
    public static class ServiceClientHelper {
        /// <summary>
        /// Releases the channel factory of a closed or aborted client.
        /// </summary>
        /// <param name="client">the client</param>
        public static void Shutdown<TChannel>(ClientBase<TChannel> client) where TChannel : class {
            var factory = client.ChannelFactory;
            if (factory.State != CommunicationState.Closed) {
                factory.Abort();
            }
        }
    }
}
