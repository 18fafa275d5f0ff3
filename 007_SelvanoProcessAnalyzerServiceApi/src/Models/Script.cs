/*
 * Script data for the API: optional id and project id, name, description, code and language.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class Script
    {
        public long? Id;
        public long? ProjectId;
        public string Name;
        public string Description;
        public string Code;
        public string Language;
    }
}
