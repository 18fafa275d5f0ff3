/*
 * Role data: id, name, and flags for global and project scope.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class UserGroupRole
    {
        public long Id;
        public string Name;
        public bool IsGlobal;
        public bool IsProject;
    }
}
