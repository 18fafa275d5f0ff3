namespace Selvano.Utils.Calc
{
    /// <summary>
    /// These handlers return true when the name was handled, and the value is then in result.
    /// </summary>
    public delegate bool EvaluateFunctionHandler(Context.BaseContext context, string name, FunctionArgs args, out object result);
    public delegate bool EvaluatePropertyHandler(Context.BaseContext context, string name, out object result);
    // Represents an object, that can evaluate functions and properties of FunctionLibrary
    public interface IEvaluator
    {
        /// <summary>
        /// This returns nothing, unlike EvaluateProperty, so any result has to be delivered through
        /// args.
        /// </summary>
        void EvaluateFunction(string name, FunctionArgs args);

        bool EvaluateProperty(string name, out object result);
    }
}
