namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Marks a context type whose root object can change, so a constant of it is copied on each
    /// use; the type gives the copy function through a public static GetCloneConstantFunction().
    /// </summary>
    public interface IMutableConstant
    {
    }
}
