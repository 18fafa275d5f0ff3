/*
 * Flag values for evaluation; None is 1, not 0, so it is a set bit like the others.
 */
using System;
namespace Selvano.Utils.Calc
{
	[Flags]
	public enum EvaluateOptions
	{
		None = 1,
		NoCache = 2,
		IterateParameters = 4,
		RoundAwayFromZero = 8,
	}
}
