/*
 * One record for a user or a group account, told apart by IsGroup, including a password field.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class UserOrGroup
    {
        public long Id;
        public bool IsGroup;
        public string LoginName;
        public string FullName;
        public string Email;
        public string Password;
        public bool IsActive;
        public string Description;

        /// <summary>
        /// Copies every field except Password, which stays null, so the copy can be handed out
        /// without the password.
        /// </summary>
        public UserOrGroup CopyObjectWithoutPassword()
        {
            return new UserOrGroup
            {
                IsGroup = IsGroup,
                IsActive = IsActive,
                Email = Email,
                FullName = FullName,
                LoginName = LoginName,
                Description = Description,
                Id = Id
            };
        }
    }
}
