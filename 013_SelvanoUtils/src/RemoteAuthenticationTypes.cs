using System.Runtime.Serialization;

namespace Selvano.Utils
{
    // all changes are /must/ BACKWARD compatible
    // all changes are /must/ add the minor (new fields/behaviour) or major (breaks compatibility) version to the end of the remote service url handling (api/.../xyz3/)
    public class RemoteAuthenticationTypes
    {
        /// <summary>
        /// Sent as "version" in every SessionStatusResult so remote clients can tell which contract
        /// shape they received.
        /// </summary>
        private const int RemoteAuthenticationTypeVersion = 1;

        [DataContract(Namespace = "http://www.selvano.com/ns/")]
        public class SessionAuthenticationResult
        {
            [DataMember]
            public string LoginName { get; private set; }

            [DataMember]
            public int UserId { get; private set; }

            public SessionAuthenticationResult(string loginName, int userId)
            {
                LoginName = loginName;
                UserId = userId;
            }
        }

        [DataContract(Namespace = "http://www.selvano.com/ns/")]
        public class SessionStatusResult
        {
            /// <summary>
            /// The explicit member names are the wire names; renaming the C# properties leaves the
            /// serialized contract unchanged.
            /// </summary>
            [DataMember(Name = "version")]
            public int Version { get; private set; }
            [DataMember(Name = "active")]
            public bool SessionValid { get; private set; }
            [DataMember(Name = "login")]
            public string LoginName { get; private set; }

            /// <summary>
            /// Version is always set from the class constant and cannot be passed in, so callers
            /// cannot report a different contract version.
            /// </summary>
            public SessionStatusResult(bool sessionValid, string loginName)
            {
                Version = RemoteAuthenticationTypeVersion;
                SessionValid = sessionValid;
                LoginName = loginName;
            }
        }
    }
}
