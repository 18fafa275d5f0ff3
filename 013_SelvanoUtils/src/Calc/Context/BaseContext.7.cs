using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Properties;
using System.Collections.Concurrent;

namespace Selvano.Utils.Calc.Context
{
	public abstract partial class BaseContext : IEvaluator, DistributedSqlConnection.IUserContext
	{
	}
}
