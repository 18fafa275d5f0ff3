using System.Collections.Generic;

namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Exceptions that have more information could possibly implement this.
	/// </summary>
	public interface IExceptionWithDetails
	{
		/// <summary>
		/// Returns diagnostics information.
		/// </summary>
		Dictionary<string, object> GetDetails();
	}
}
