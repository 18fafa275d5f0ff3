/*
 * Holds variation chart results as an array on generic analysis data.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceVariationChartAnalysis : ServiceGenericAnalysis
    {
        public ServiceVariationCore[] Variations;
    }
}
