/*
 * Builds the SQL table name that holds an integration table's imported rows; id 42 gives
 * PA_INTEGRATION_DATA_42.
 */
using ExtensionMethods = Selvano.Utils.ExtensionMethods;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  public static class Functions
  {
    public static string GetIntegrationTableName(long tableId)
    {
      return string.Format("PA_INTEGRATION_DATA_{0}", tableId);
    }
  }
}
