#nullable enable

namespace Selvano.Utils.Calc.Context
{
	/// <summary>
	/// Calculation context for SQL based distributed calculations
	/// </summary>
	public class SparkConnectionCalculationContext : BaseContext
	{
		/// <summary>
		/// Registers no functions, so this context adds nothing to the function library.
		/// </summary>
		public static void RegisterToFunctionLibrary()
		{
		}

		public SparkConnectionCalculationContext(BaseContext parent) : base(parent)
		{
		}

		public static BaseContext Create(BaseContext parent)
		{
			return new SparkConnectionCalculationContext(parent);
		}
	}
}
