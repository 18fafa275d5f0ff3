/*
 * Calculation exception subtype for evaluation errors; both constructors forward the message, one
 * also an inner exception.
 */
using System;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
	public class EvaluationException : CalculationException
	{
		public EvaluationException(string message) : base(message)
		{
			
		}

		public EvaluationException(string message, Exception innerException) : base(message, innerException, null)
		{
		}

		
	}
}
