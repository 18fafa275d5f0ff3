/*
 * Plain data shapes: a role with id, name and global/project flags, and a current/new password
 * pair.
 */
namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class UserGroupRole
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Both flags are independent booleans; nothing here prevents both or neither being set.
        /// </summary>
        public bool IsGlobal { get; set; }
        public bool IsProject { get; set; }
    }

    public class PasswordChange
    {
        public string currentPassword;
        public string newPassword;
    }
}
