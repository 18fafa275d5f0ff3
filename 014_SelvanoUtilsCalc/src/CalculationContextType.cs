namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Defines what type of calculation context should be constructed when performing calculations.
	/// The default is <see cref="Generic" />, which just delegates to the normal constructor.
	/// </summary>
	public enum CalculationContextType
	{
		/// <summary>
		/// Generic calculation context (ie. the usual constructor is called).
		/// </summary>
		Generic,

		/// <summary>
		/// Event log calculation context.
		/// </summary>
		EventLog
	}
}
