/*
 * ServiceCaseAttributeType reuses its base unchanged, and ServiceActivityCount pairs ActivityId
 * with Count.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceCaseAttributeType : ServiceAttributeType
    {
    }

    public class ServiceActivityCount
    {
        public long ActivityId;

        public int Count;
    }
}
