/*
 * User object with pretty name, full name, phone and email, each set only within this assembly.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class User : BaseObject
    {
        public User(string newObjectId) : base(newObjectId) {
        }

        public string PrettyName { get; internal set; }

        public string FullName { get; internal set; }

        public string PhoneNumber { get; internal set; }

        public string Email { get; internal set; }
    }
}
