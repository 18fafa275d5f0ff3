/*
 * Evaluation failure raised as a CalculationException.
 */
using System;


namespace Selvano.Utils.Calc
{
    public class EvaluationException : CalculationException
    {
        /// <summary>
        /// Message-only form tags the error with the general calculation code.
        /// </summary>
        public EvaluationException(string message)
            : base(message, ExceptionCodes.CalculationException)
        { }

        public EvaluationException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
