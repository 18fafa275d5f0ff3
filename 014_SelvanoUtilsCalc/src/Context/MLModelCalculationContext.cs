using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Context
{
  public class MLModelCalculationContext : BaseContext
  {
    #region RegisterToFunctionLibrary

    public static void RegisterToFunctionLibrary()
    {
      FunctionLibrary.Instance
        .RegisterProperties(
          new BuiltInProperty(typeof(MLModelCalculationContext), "Type", (context) => GetModel(context).Type)
        )
        .RegisterFunctions(
          new BuiltInFunction(
            functionType: typeof(MLModelCalculationContext),
            functionName: "Train",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("inputData", true), new FunctionDefinition.ParameterDefinition("expectedOutcomes", true), new FunctionDefinition.ParameterDefinition("parameters") },
            function: (context, args) => {
              var model = GetModel(context);
              var inputData = Functions.GetAsMatrix(context.EvaluateChildExpression(args.Parameters[0]), Convert.ToDouble);
              // Expected outcomes are flattened into an array without numeric conversion, unlike
              // the input matrix.
              var expectedOutcomes = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]));
              var parameters = new Dictionary<string, string>();
              if (args.Parameters.Length > 2)
                parameters = Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[2]));
              // Training changes the model in place and returns the same model, so the result can
              // be used directly for a later Transform call.
              model.Train(inputData, expectedOutcomes, parameters);
              return model;
            }),

          new BuiltInFunction(
            functionType: typeof(MLModelCalculationContext),
            functionName: "Transform",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("inputData", true), new FunctionDefinition.ParameterDefinition("parameters") },
            function: (context, args) => {
              var model = GetModel(context);
              var inputData = Functions.GetAsMatrix(context.EvaluateChildExpression(args.Parameters[0]), Convert.ToDouble);
              var parameters = new Dictionary<string, string>();
              if (args.Parameters.Length > 1)
                parameters = Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]));
              // Returns whatever the model's Transform produces. Only Train returns the model
              // itself.
              return model.Transform(inputData, parameters);
            })
        );
    }

    #endregion

    #region Constructor

    public MLModelCalculationContext(BaseContext parent) : base(parent)
    {
    }

    #endregion

    #region Factory method

    public static BaseContext Create(BaseContext parent)
    {
      return new MLModelCalculationContext(parent);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Casts Root, so a root that is not an MLModel throws InvalidCastException.
    /// </summary>
    internal static MLModel GetModel(BaseContext context)
    {
      return (MLModel)context.Root;
    }

    #endregion
  }
}
