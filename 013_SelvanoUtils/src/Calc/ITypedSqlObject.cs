/*
 * An object that serializes itself to a dictionary for SQL and names its SQL type.
 */
using System.Collections.Generic;

namespace Selvano.Utils.Calc
{
	public interface ITypedSqlObject
	{
        public Dictionary<string, object> ToDictionaryForSqlSerialization();
		public string GetSqlTypeName();
	}
}
