/*
 * Core variation holds a path string, a case count and event type ids and names; the full
 * variation adds activity counts and a case percentage.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceVariationCore : ServiceBaseObject
    {
        public long CaseCount;

        public long[] EventTypeIds;

        public string[] EventTypes;

        public string PathString;
    }

    public class ServiceVariation : ServiceVariationCore
    {
        public int ActivityCount;

        public ServiceActivityCount[] ActivityCounts;

        public double CasePercentage;

        public int UniqueActivityCount;
    }
}
