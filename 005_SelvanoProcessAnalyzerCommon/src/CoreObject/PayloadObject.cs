using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Base of the objects that carry a payload: named text values that travel with the object
    /// (to and from its service object) but are not stored with it.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class PayloadObject : IPayloadObject
    {
        [DataMember]
        private Dictionary<string, string> _payload;

        /// <summary>
        /// The value stored under the name, or defaultValue when there is none.
        /// </summary>
        public string GetPayloadAttribute(string attributeName, string defaultValue)
        {
            return _payload != null && _payload.TryGetValue(attributeName, out var value) ? value : defaultValue;
        }

        public string GetPayloadAttribute(string attributeName) => GetPayloadAttribute(attributeName, null);

        /// <summary>
        /// A null value removes the attribute.
        /// </summary>
        public void SetPayloadAttribute(string attributeName, string value)
        {
            if (value == null)
            {
                _payload?.Remove(attributeName);
                return;
            }
            (_payload ??= new Dictionary<string, string>())[attributeName] = value;
        }

        /// <summary>
        /// Replaces the payload by a copy of the given values (none for null).
        /// </summary>
        public void CopyPayloadFrom(IDictionary<string, string> payload)
        {
            _payload = payload == null ? null : new Dictionary<string, string>(payload);
        }

        /// <summary>
        /// A copy of the payload; null when there is none.
        /// </summary>
        public Dictionary<string, string> CopyPayloadToDictionary()
        {
            return _payload == null ? null : new Dictionary<string, string>(_payload);
        }
    }
}
