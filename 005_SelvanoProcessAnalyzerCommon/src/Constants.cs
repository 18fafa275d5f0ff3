using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Constants of the process analyzer common library.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// XML namespace of the data contracts (the same as the service client's contracts).
        /// </summary>
        public const string DataContractNamespace = "http://www.selvano.com/ns/";
        public const string API_NAMESPACE = DataContractNamespace;

        public const string ALL_CASES_FILTER_NAME = "All cases";

        public const string PARAMETER_LOCAL_USER_ID = "LocalUserId";

        /// <summary>
        /// Key of the request id in the request environment (HttpContext.Items).
        /// </summary>
        public const string EnvironmentPropertyRequestId = "RequestId";

        /// <summary>
        /// Milliseconds the service waits for a data table copy before returning the operation id.
        /// </summary>
        public const int DatatableCopySyncTimeout = 5000;

        /// <summary>
        /// Milliseconds without a heartbeat after which an on-premise gateway is considered gone.
        /// </summary>
        public const int OnPremiseGatewayWithoutHeartbeatTimeout = 60000;

        /// <summary>
        /// Milliseconds without a heartbeat after which a client side operation is cancelled.
        /// </summary>
        public const int ClientSideOperationWithoutHeartbeatTimeout = 60000;

        /// <summary>
        /// The value stored for a date and time that is not set.
        /// </summary>
        public static readonly DateTime NULL_DATE_TIME = DateTime.MinValue;

        public static readonly PermissionType[] PERMISSIONS_READ = { PermissionType.GenericRead };

        public static bool RunningInSnowparkContainer => Selvano.Utils.Constants.RunningInSnowparkContainer;

        public static JsonSerializer JsonSerializerInstance => Selvano.Utils.Constants.JsonSerializerInstance;

        /// <summary>
        /// Serializes properties in name order, so equal objects give equal JSON.
        /// </summary>
        public static readonly JsonSerializerSettings OrderedJsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new OrderedContractResolver()
        };

        private class OrderedContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
                => base.CreateProperties(type, memberSerialization).OrderBy(p => p.PropertyName, StringComparer.Ordinal).ToList();
        }
    }
}
