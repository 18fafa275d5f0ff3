using Selvano.Utils.Calc.Context;
using System;

namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Same convention as the EvaluateFunction overrides. False means the name was not resolved
	/// here.
	/// </summary>
	public delegate bool EvaluateFunctionHandler(BaseContext context, string name, FunctionArgs args, out object result);

	/// <summary>
	/// Flags given when evaluating a calculation;
	/// </summary>
	[Flags]
	public enum EvaluateOptions
	{
		/// <summary>No options</summary>
		None = 1,

		/// <summary>Specify that result should not be cached. This should be used if the calculation can possibly
		/// produce different results for the same input, i.e. the result should not be cached, and the next run
		/// should actually recalcute the value.</summary>
		NoCache = 2,

		/// <summary>Specify that the property evaluation should iterate each item in a parameter array.</summary>
		IterateParameters = 4,

		/// <summary>Specify that evaluation that requires rounding should round away from zero.</summary>
		RoundAwayFromZero = 8
	}

	/// <summary>
	/// False means the property name was not resolved here.
	/// </summary>
	public delegate bool EvaluatePropertyHandler(BaseContext context, string name, out object result);
}
