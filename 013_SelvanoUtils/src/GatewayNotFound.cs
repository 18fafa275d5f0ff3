/*
 * Error detail for a gateway that cannot be found, carrying the gateway id alongside the message
 * and adding that id to the dictionary form.
 */
using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     Gateway not found when modifying gateway point value
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class GatewayNotFound : UnsupportedOperation
{
    public GatewayNotFound(string gatewayId, string message) : base(message, null,
        ExceptionCodes.None, null)
    {
        GatewayId = gatewayId;
    }

    public string GatewayId { get; set; }

    public static Exception Make(string gatewayId, string message)
    {
        // The exception's message gets this prefix, while the detail keeps the caller's message
        // unchanged.
        var msg = "Gateway not found. " + message;
        return CreateException(
            new GatewayNotFound(gatewayId, message), msg);
    }

    public override Dictionary<string, object> ToDictionary()
    {
        var dict = base.ToDictionary();
        dict.Add("GatewayId", GatewayId);
        return dict;
    }
}
