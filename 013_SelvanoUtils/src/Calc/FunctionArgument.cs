namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Kinds of value a built-in function parameter accepts besides its own type.
    /// </summary>
    [System.Flags]
    public enum FunctionArgument
    {
        None = 0,
        String = 1,
        Number = 2,
        Boolean = 4,
        DateTime = 8,
        Dictionary = 16,
        AnyArray = 32,
        AllWithoutArrays = String | Number | Boolean | DateTime | Dictionary,
    }

    /// <summary>
    /// What a string parameter of a built-in function holds.
    /// </summary>
    public enum StringValueType
    {
        None,
        VariableName,
        NumberFormat,
        JoinType,
    }
}
