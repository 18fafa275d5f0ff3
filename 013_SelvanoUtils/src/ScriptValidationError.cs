using System.Runtime.Serialization;

namespace Selvano.Utils;

/// <summary>
///     A script (an MCP tool) refused its input; ValidationType tells which check failed.
/// </summary>
[DataContract(Namespace = "http://www.selvano.com/ns/")]
public class ScriptValidationError : ErrorContext
{
    [DataMember] public string ValidationType { get; set; }
}
