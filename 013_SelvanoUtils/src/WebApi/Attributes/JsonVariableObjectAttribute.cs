namespace Selvano.Utils.WebApi.Attributes
{
    /// <summary>
    /// Marks a type whose values the web API exchanges as JSON variable objects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct)]
    public sealed class JsonVariableObjectAttribute : Attribute
    {
    }
}
