namespace Selvano.Utils.WebApi.Attributes
{
    /// <summary>
    /// Names the JSON variable type that a value of a <see cref="JsonVariableObjectAttribute"/> type
    /// takes, with its type code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class JsonVariableTypeAttribute : Attribute
    {
        public string TypeName { get; }

        public double TypeCode { get; }

        public JsonVariableTypeAttribute(string typeName, double typeCode = 0)
        {
            TypeName = typeName;
            TypeCode = typeCode;
        }
    }
}
