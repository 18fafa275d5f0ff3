/*
 * Holds event type chart results: three duration statistics as doubles, plus the event types
 * array, on generic analysis data.
 */
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceEventTypeChartAnalysis : ServiceGenericAnalysis
    {
        public double AverageDuration;
        public double DurationStdDeviation;
        public ServiceActivity[] EventTypes;
        public double MedianDuration;
    }
}
