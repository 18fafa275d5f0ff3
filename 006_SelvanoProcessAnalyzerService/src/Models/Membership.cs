/*
 * Pairs a group id with a member id and a role name.
 */
namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class Membership
    {
        public long GroupId { get; set; }
        public long MemberId { get; set; }
        public string RoleName { get; set; }

    }
}
