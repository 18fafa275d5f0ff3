/*
 * Holds a function call's argument expressions and evaluates them in order into an object array.
 */
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
	public class FunctionArgs : ParameterArgs
	{
		public bool WasNotHandled;

		private Expression[] _parameters = new Expression[0];

		/// <summary>
		/// Function arguments
		/// </summary>
		public Expression[] Parameters
		{
			get { return _parameters; }
			set { _parameters = value; }
		}

		/// <summary>
		/// Evaluates parameters
		/// </summary>
		/// <returns></returns>
		public object[] EvaluateParameters()
		{
			var size = _parameters.Length;
			var parameters = new object[size];
			for (int i = 0; i < parameters.Length; i++)
			{
				// No visitor is passed, so Expression.Evaluate uses its parsing visitor or else a
				// new generic-context one.
				parameters[i] = _parameters[i].Evaluate();
			}
			return parameters;
		}
	}
}
