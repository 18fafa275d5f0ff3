/*
 * Graph analysis result extended with the average, median and standard deviation of durations.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceProcessAnalysis : ServiceGraphAnalysis
    {
        public double AverageDuration;

        public double DurationStdDeviation;

        public double MedianDuration;
    }
}
