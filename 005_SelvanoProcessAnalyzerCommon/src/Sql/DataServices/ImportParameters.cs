using Selvano.Utils;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices
{
    /// <summary>
    /// The form of reading a parameter that the import service uses.
    /// </summary>
    internal static class ImportParameters
    {
        /// <summary>
        /// The value of the optional parameter converted to T; with validOnly a value that does not
        /// convert gives defaultValue too.
        /// </summary>
        public static T GetParameterValue<T>(this IDictionary<string, string> parameters, string name, T defaultValue, bool validOnly)
        {
            try
            {
                return Functions.GetParameterValue(parameters, name, defaultValue, true);
            }
            catch (Exception) when (validOnly)
            {
                return defaultValue;
            }
        }
    }
}
