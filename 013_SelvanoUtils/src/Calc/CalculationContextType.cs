/*
 * Enumerates the kinds of calculation context, from generic through visualization.
 */
namespace Selvano.Utils.Calc
{
	public enum CalculationContextType
	{
		Generic,
		EventLog,
		Model,
		Normal,
		AllAttributes,
		Database,
		ModelDataSource,
		Table,
		Visualization
	}
}
