/*
 * Result data for a created dashboard: name, optional id and id mappings.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class CreateDashboardResult
    {
        public string Name;
        public long? Id;
        public IdMapping IdMappings;
    }
}
