using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic
{
    /// <summary>
    /// Handles Selvano API calls about user and group 
    /// </summary>
    public interface IUserManager
    {
        IEnumerable<User> GetAllUsers();

        IEnumerable<Group> GetAllGroups();

        /// <summary>
        /// The reverse of GetUsersByGroup: the groups that hold the given user.
        /// </summary>
        IEnumerable<Group> GetGroupsByUser(User userInGroups);

        IEnumerable<User> GetUsersByGroup(Group groupOfUsers);

        /// <summary>
        /// Expands the groups in a visiblity to users by recursive search
        /// </summary>
        /// <param name="visiblity">The visiblity.</param>
        Visibility ExpandGroups(Visibility visiblity);

        /// <summary>
        /// Returns null when zero users or more than one match, so a caller cannot tell a miss from
        /// an ambiguous id.
        /// </summary>
        User GetUser(string fullId);
    }
}
