/*
 * Result types for duration and profiling analyses; each extends ServiceGenericAnalysis with
 * summary figures and an array of value and count pairs.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceDurationAnalysis : ServiceGenericAnalysis
    {
        public double AverageDuration;

        public double DurationStdDeviation;

        public ServiceDuration[] Durations;

        public double MedianDuration;
    }

    public class ServiceDuration
    {
        public int Count;

        public long Value;
    }

    public class ServiceProfilingAnalysis : ServiceGenericAnalysis
    {
        public ServiceCategory[] Categories;
    }

    public class ServiceCategory
    {
        public int Count;

        /// <summary>
        /// Declared as object, so a category value may hold any type, and value types are boxed.
        /// </summary>
        public object Value;
    }
}
