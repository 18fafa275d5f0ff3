/*
 * Adds a public password field to a user or group record.
 */
namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class UserOrGroupWithPassword : UserOrGroup
    {
        public string Password;
    }
}
