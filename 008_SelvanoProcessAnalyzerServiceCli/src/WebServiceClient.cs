/*
 * Defines the string keys and values exchanged in the parameter dictionaries of service calls, a
 * Connection that pairs a main-service client with a session id, and an interface for running
 * top-level calls against a connection. GetServiceClient turns a url into an endpoint address and
 * chooses the security mode from its scheme. The Connection constructor calls it first, then
 * stores the session id, which stays null until the caller supplies it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Selvano.Utils;
using System.ServiceModel.Description;
using Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace Selvano.ProcessAnalyzer.Service.Client
{
    public static class Constants
    {
        public const string CURRENT_CLIENT_VERSION = "6.33.0";
        public const string DATABASE_ID = "DatabaseId";
        public const string DATABASE_VERSION = "DatabaseVersion";
        public const string DATABASE_AVAILABILITY_MODE = "DatabaseAvailabilityMode";
        public const string SERVER_VERSION = "ServerVersion";
        public const string STREAM_VERSION = "StreamVersion";
        public const string MODEL_COMPATIBILITY_VERSION = "ModelCompatibilityVersion";
        public const string PARAMETER_CLIENT_TYPE = "ClientType";
        public const string PARAMETER_CLIENT_VERSION = "ClientVersion";
        public const string CLIENT_TYPE_EXCEL_ADD_IN = "ExcelAddIn";
        public const string CLIENT_TYPE_SERVICE = "Service";
        public const string CLIENT_TYPE_WEB = "WebClient";
        public const string CLIENT_TYPE_CUSTOM = "Custom";
        public const string CLIENT_TYPE_VALIDATE_LOG_ON_PASSWORD = "ValidateLogOn";
        public const string CUSTOM_CLIENT_TYPE_NAME = "CustomClientTypeName";
        public const string CONNECT_ACTUAL_SERVICE_URL = "ActualServiceUrl";
        public const string AUTHENTICATE_PARAMETER_FORGOT_PASSWORD = "ForgotPassword";
        public const string AUTHENTICATE_PARAMETER_INCLUDE_GLOBAL_PERMISSIONS = "IncludeGlobalPermissions";
        public const string AUTHENTICATE_RESULT_GLOBAL_PERMISSIONS = "GlobalPermissions";
        public const string CONNECT_SERVICE_URL = "ServiceUrl";
        public const string SANDBOX_AVAILABILITY = "SandboxAvailable";
        public const string PARAMETER_TRY_ACTUAL_URL_ONLY = "TryActualUrlOnly";
        public const string PARAMETER_CLIENT_IP_ADDRESS = "ClientIPAddress";
        public const string PARAMETER_CLIENT_MACHINE_NAME = "ClientMachineName";
        public const string PARAMETER_CLIENT_OS_VERSION = "ClientOSVersion";
        public const string PARAMETER_CLIENT_OS_USER_NAME = "ClientOSUserName";
        public const string PARAMETER_CLIENT_OS_USER_DOMAIN_NAME = "ClientOSUserDomainName";
        public const string PARAMETER_CLIENT_OFFICE_VERSION = "OfficeVersion";
        /// <summary>
        /// GetServiceClient appends this name to any url that does not already end with it,
        /// ignoring case.
        /// </summary>
        public const string MAIN_SERVICE_NAME = "MainService.svc";
        public const string PRODUCT_VERSION = "ProductVersion";
        public const string PARAMETER_AUTHENTICATION_METHOD = "AuthenticationMethod";
        public const string PARAMETER_EXTERNAL_SESSION_ID_USED = "ExternalSessionIdUsed";
        public const string PARAMETER_USE_INCLUDED_SESSION_INFO = "UseIncludedSessionInfo";
        public const string PARAMETER_SERVICE_ACTIVATION_TYPE = "ServiceActivationType";
    }

    /// <summary>
    /// One session on a service: the client of its main service and the session id that the
    /// server gave at log-on, which every call sends first.
    /// </summary>
    public class Connection
    {
        public ServiceClient Client { get; private set; }

        /// <summary>
        /// The setter is public, so a Connection made without a session id can receive one later,
        /// after log-on.
        /// </summary>
        public string ServerSessionId { get; set; }

        public Connection(string serviceUrl, string serverSessionId = null)
        {
            // The client is built before the session id is stored, so a url that fails here leaves
            // no Connection at all.
            Client = GetServiceClient(serviceUrl);
            ServerSessionId = serverSessionId;
        }

        /// <summary>
        /// A client of the main service at serviceUrl, which names either the service itself or
        /// the folder holding it (MAIN_SERVICE_NAME is then added). https urls use transport
        /// security.
        /// </summary>
        public static ServiceClient GetServiceClient(string serviceUrl)
        {
            var address = serviceUrl.EndsWith(Constants.MAIN_SERVICE_NAME, StringComparison.OrdinalIgnoreCase)
                ? serviceUrl
                : serviceUrl.TrimEnd('/') + "/" + Constants.MAIN_SERVICE_NAME;
            // The scheme test is a case-insensitive prefix match on "https". Any other address,
            // http included, gets BasicHttpSecurityMode.None.
            Binding binding = new BasicHttpBinding(address.StartsWith(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? BasicHttpSecurityMode.Transport
                : BasicHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue
            };
            return new ServiceClient(binding, new EndpointAddress(address));
        }
    }

    public interface IWebServiceCore
    {
        /// <summary>
        /// The caller passes parameters as an IDictionary, but func takes a Connection and a
        /// concrete Dictionary, the type that ServiceClient's methods accept. The result of func is
        /// returned as T.
        /// </summary>
        T TopLevelServiceCallWrapper<T>(IDictionary<string, string> parameters, Func<Connection, Dictionary<string, string>, T> func);
    }
}
