/*
 * Links a member id to a group id under a role name.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class Membership
    {
        public long GroupId;
        public long MemberId;
        public string RoleName;
    }
}
