/*
 * Request data carrying the current password and the new one for a change.
 */
namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class PasswordChange
    {
        public string currentPassword;
        public string newPassword;
    }
}
