/*
 * Extends the calculation library's built-in property so that it also records which event-analysis
 * preprocessing it needs, exposed through IBuiltInRequiresPreProcessing. Each constructor forwards
 * the remaining arguments to the base class.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
	public class BuiltInProperty : global::Selvano.Utils.Calc.BuiltInProperty, IBuiltInRequiresPreProcessing
	{
		public Common.Analysis.EventAnalysis.PreProcessTypes RequiredPreProcessTypes { get; }

		/// <summary>
		/// The argument-taking body may be left null, and the preprocessing defaults to None.
		/// </summary>
		public BuiltInProperty(Type contextType, string name, Func<BaseContext, object> functionBody, Func<BaseContext, FunctionArgs, object> functionBodyWithArgs = null, Common.Analysis.EventAnalysis.PreProcessTypes requiredPreProcessTypes = Common.Analysis.EventAnalysis.PreProcessTypes.None) : base(contextType, name, functionBody, functionBodyWithArgs)
		{
			RequiredPreProcessTypes = requiredPreProcessTypes;
		}

		/// <summary>
		/// This overload has no context type. It makes the argument-taking body, the preprocessing
		/// types and the flags all mandatory.
		/// </summary>
		public BuiltInProperty(string name, Func<BaseContext, object> functionBody, Func<BaseContext, FunctionArgs, object> functionBodyWithArgs, Common.Analysis.EventAnalysis.PreProcessTypes requiredPreProcessTypes, FunctionDefinition.FlagsType flags) : base(name, functionBody, functionBodyWithArgs, flags)
		{
			RequiredPreProcessTypes = requiredPreProcessTypes;
		}
	}
}
