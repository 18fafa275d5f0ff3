/*
 * Pairs an Id with a role id and an optional project id.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class RoleAssignment
    {
        public long Id;
        public long? ProjectId;
        public long RoleId;
    }
}
