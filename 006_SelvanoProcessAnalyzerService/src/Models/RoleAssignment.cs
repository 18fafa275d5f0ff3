/*
 * Links a role to a project by id; ProjectId may be null.
 */
namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class RoleAssignment
    {
        public long Id { get; set; }
        public long? ProjectId { get; set; }
        public long RoleId { get; set; }
    }
}
