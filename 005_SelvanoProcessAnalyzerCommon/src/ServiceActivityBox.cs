/*
 * Text box shape that also carries a numeric long Id.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceActivityBox : ServiceTextBox
    {
        public long Id;
    }
}
