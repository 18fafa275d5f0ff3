/*
 * Holds the name, optional id and id mappings of a created dashboard.
 */
namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class CreateDashboardResult
    {
        public string Name;
        public long? Id;
        public IdMapping IdMappings;
    }
}
