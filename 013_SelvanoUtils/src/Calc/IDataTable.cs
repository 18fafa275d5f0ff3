/*
 * Lets a data table report its name in the data source for a given context.
 */
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
	public interface IDataTable
	{
		string GetNameInDataSource(BaseContext context);
	}
}
