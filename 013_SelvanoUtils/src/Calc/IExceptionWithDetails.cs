/*
 * Lets an exception supply extra details as a dictionary of names to values.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using System.Collections.Generic;

namespace Selvano.Utils.Calc
{
	public interface IExceptionWithDetails
	{
		Dictionary<string, object> GetDetails();
	}
}
