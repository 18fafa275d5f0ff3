using System;
using System.ServiceModel;
using Selvano.WebServices.Client.SelvanoService;

namespace Selvano.WebServices.Client {

    /// <summary>
    /// Creates clients of the SELVANO web service.
    /// </summary>
    public static class WebServicesClientFactory {
        /// <summary>
        /// Creates a SOAP client for the service at the given address: http or https, with integrated
        /// windows authentication when asked. A faulted channel is reported to the error reporter.
        /// </summary>
        /// <param name="serviceUri">address of the service</param>
        /// <param name="useIwa">true to authenticate with the windows credentials of the process</param>
        /// <param name="errorReporter">reporter of network layer errors</param>
        public static ServiceClient CreateServiceClient(Uri serviceUri, bool useIwa, IReportSelvanoError errorReporter) {
            var https = serviceUri.Scheme == Uri.UriSchemeHttps;
            var binding = new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport
                                                     : useIwa ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.None) {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
            };
            if (useIwa) {
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
            }

            var client = new ServiceClient(binding, new EndpointAddress(serviceUri));
            client.InnerChannel.Faulted += (sender, e) => errorReporter.Report("The service channel is faulted.", null);
            return client;
        }
    }
}
