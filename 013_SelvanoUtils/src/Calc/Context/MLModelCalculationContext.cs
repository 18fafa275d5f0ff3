/*
 * Exposes an MLModel, held as the context's root, to expressions through a Type property and
 * through Train and Transform functions. Both functions evaluate their arguments in child
 * contexts: the input becomes a double matrix, and the optional parameters become a string
 * dictionary. Both are flagged as potentially long running. GetCloneConstantFunction supplies the
 * clone used for this mutable constant.
 */
using Accord.MachineLearning;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Train changes the root model in place, which is why a clone function is provided through
    /// IMutableConstant.
    /// </summary>
    public class MLModelCalculationContext : BaseContext, IMutableConstant
    {
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterProperties<MLModelCalculationContext>(
                Property("Type", context => GetModel(context).Type));

            FunctionLibrary.Instance.RegisterFunctions<MLModelCalculationContext>(Function("Train",
                new FunctionDefinition.ParameterDefinition[]
                {
                    new FunctionDefinition.ParameterDefinition("inputData", true, false, null),
                    new FunctionDefinition.ParameterDefinition("expectedOutcomes", true, false, null),
                    new FunctionDefinition.ParameterDefinition("parameters", false, false, null)
                },
                (context, args) =>
                {
                    var model = GetModel(context);
                    var inputData = context.EvaluateChildExpression(args.Parameters[0]).GetAsMatrix(Convert.ToDouble);
                    var expectedOutcomes = context.EvaluateChildExpression(args.Parameters[1]).ConvertToArray();
                    var parameters = new Dictionary<string, string>();
                    // The parameters argument is optional; when it is absent, an empty dictionary
                    // is passed rather than null.
                    if (args.Parameters.Length > 2)
                    {
                        parameters = context.EvaluateChildExpression(args.Parameters[2]).ConvertToDictionary(true);
                    }

                    // Training mutates the root model itself, so later reads of the same constant
                    // see the trained state.
                    model.Train(inputData, expectedOutcomes, parameters);

                    // Returning the same model lets a call like Train(...) be chained into
                    // Transform.
                    return model;
                }, FunctionDefinition.FlagsType.IsPotentiallyLongRunning),
                Function("Transform",
                new FunctionDefinition.ParameterDefinition[]
                {
                    new FunctionDefinition.ParameterDefinition("inputData", true, false, null),
                    new FunctionDefinition.ParameterDefinition("parameters", false, false, null)
                },
                (context, args) =>
                {
                    var model = GetModel(context);
                    var inputData = context.EvaluateChildExpression(args.Parameters[0]).GetAsMatrix(Convert.ToDouble);
                    var parameters = new Dictionary<string, string>();
                    // Transform's optional parameters sit at position 1, since it has no outcomes
                    // argument.
                    if (args.Parameters.Length > 1)
                    {
                        parameters = context.EvaluateChildExpression(args.Parameters[1]).ConvertToDictionary(true);
                    }

                    return model.Transform(inputData, parameters);
                }, FunctionDefinition.FlagsType.IsPotentiallyLongRunning)
                );
        }
        public MLModelCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new MLModelCalculationContext(parent);

        /// <summary>
        /// Each clone is made by casting the value to MLModel and calling its Clone, so any other
        /// type throws.
        /// </summary>
        public static Func<object, object> GetCloneConstantFunction() => ptr => ((MLModel)ptr).Clone();

        /// <summary>
        /// The cast throws if the root is not an MLModel.
        /// </summary>
        internal static MLModel GetModel(BaseContext context) => (MLModel)context.Root;
    }
}
