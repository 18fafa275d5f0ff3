/*
 * Extends the calculation library's built-in function so that it also records which event-analysis
 * preprocessing it needs, and exposes that through IBuiltInRequiresPreProcessing. Both
 * constructors pass everything else on to the base class unchanged.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
	public class BuiltInFunction : global::Selvano.Utils.Calc.BuiltInFunction, IBuiltInRequiresPreProcessing
	{
		/// <summary>
		/// This value is set once in a constructor. It defaults to None, so a function needs no
		/// preprocessing unless the caller names some.
		/// </summary>
		public Common.Analysis.EventAnalysis.PreProcessTypes RequiredPreProcessTypes { get; }

		public BuiltInFunction(Type contextType, string name, IList<FunctionDefinition.ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, object> functionBody, Common.Analysis.EventAnalysis.PreProcessTypes requiredPreProcessTypes = Common.Analysis.EventAnalysis.PreProcessTypes.None) : base(contextType, name, parameters, functionBody)
		{
			RequiredPreProcessTypes = requiredPreProcessTypes;
		}

		/// <summary>
		/// Unlike the first overload, this one takes no context type. It requires the preprocessing
		/// types and the flags to be given explicitly, and passes the flags to the base
		/// constructor.
		/// </summary>
		public BuiltInFunction(string name, IList<FunctionDefinition.ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, object> functionBody, Common.Analysis.EventAnalysis.PreProcessTypes requiredPreProcessTypes, FunctionDefinition.FlagsType flags) : base(name, parameters, functionBody, flags)
		{
			RequiredPreProcessTypes = requiredPreProcessTypes;
		}
	}
}
