/*
 * Holds a created dashboard's name, its optional id and its IdMapping as public fields.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    public class CreateDashboardResult
    {
        public string Name;
        public long? Id;
        public IdMapping IdMappings;
    }

}
