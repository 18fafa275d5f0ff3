/*
 * Reads users and groups through the web service data provider given to the constructor, which
 * also serves as the base class's default provider. Each query method copies the provider into a
 * local variable. When none is set, it answers with an empty list, or with null in GetUser.
 * Queries name a path in brackets plus a comma-separated attribute list. Non-empty results become
 * model objects, either through the object factory or, for group members, from their id alone.
 * ExpandGroups builds on GetUsersByGroup to turn a visibility's groups into users.
 */
using System.Collections.Generic;
using System.Linq;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    /// <summary>
    /// Handles operations for users and groups
    /// </summary>
    public partial class UserManager : ObjectManagerBase, IUserManager
    {
        /// <summary>
        /// Provider injected at construction; every query here and DefaultDataProvider read this
        /// one field.
        /// </summary>
        private readonly ISelvanoWebServiceDataProvider dataProvider;

        /// <summary>
        /// Initialized a new instance of the <see cref="UserManager" /> class.
        /// </summary>
        [Ninject.Core.Inject]
        public UserManager(ISelvanoWebServiceDataProvider dataProvider, IObjectFactory objectFactoryInstance, Ninject.Core.Logging.ILogger loggerInstance) : base(objectFactoryInstance, loggerInstance) {
            this.dataProvider = dataProvider;
        }

        /// <summary>
        /// Gets the data provider for data.
        /// </summary>
        protected override ISelvanoWebServiceDataProvider DefaultDataProvider {
            get {
                return this.dataProvider;
            }
        }

        /// <summary>
        /// Gets all users.
        /// </summary>
        /// <returns>Collection of users.</returns>
        public IEnumerable<User> GetAllUsers() {
            ISelvanoWebServiceDataProvider dataProvider = this.dataProvider;
            // Without a provider the method returns an empty list instead of querying, so callers
            // can enumerate the result without a null check.
            if (dataProvider == null) {
                return new List<User>(0);
            }
            // Requests the full user attribute list, the same list GetUser asks for.
            var searchResults = dataProvider.ExecuteQuery("[UM].Users", "name, fullname, description, typename, telephone, prettyname, productpermissions, email, ingroups, productpermissionmethod");
            this.Logger.Debug("Found {0} users.", searchResults.TotalResultsReturned);
            // A count of zero or less yields an empty list. Otherwise the Select is deferred, so
            // the factory runs again each time the result is enumerated.
            return (searchResults.TotalResultsReturned <= 0)
                ? new List<User>(0)
                : searchResults.ChildElements.OfType<ResultObject>().Select(resultRow => ObjectFactory.CreateObject<User>(resultRow));
        }

        /// <summary>
        /// Gets all groups.
        /// </summary>
        /// <returns>Collection of groups.</returns>

        public IEnumerable<Group> GetAllGroups() {
            ISelvanoWebServiceDataProvider dataProvider = this.dataProvider;
            if (dataProvider == null) {
                return new List<Group>(0);
            }
            // Groups are queried with a shorter attribute list, and unlike users their count is
            // not logged.
            var searchResults = dataProvider.ExecuteQuery("[UM].Groups", "name, description, typename, productpermissions, productpermissionmethod");
            return (searchResults.TotalResultsReturned <= 0)
                ? new List<Group>(0)
                : searchResults.ChildElements.OfType<ResultObject>().Select(resultRow => ObjectFactory.CreateObject<Group>(resultRow));
        }

        /// <summary>
        /// Gets the users in group.
        /// </summary>
        /// <param name="groupOfUsers">The users in group.</param>
        /// <returns>The collection of users for the given group object</returns>

        public IEnumerable<User> GetUsersByGroup(Group groupOfUsers) {
            ISelvanoWebServiceDataProvider dataProvider = this.dataProvider;
            if (dataProvider == null) {
                return new List<User>(0);
            }
            // The path is the group's full ObjectId in brackets followed by .Users, so a group
            // "X.G" gives "[X.G].Users"; only id and name are requested.
            var searchResults = dataProvider.ExecuteQuery(string.Format("[{0}].Users", groupOfUsers.ObjectId), "id, name");
            // Members are built from the result id alone, so only ObjectId and Id are set, and
            // Name and the other fields stay null.
            return (searchResults.TotalResultsReturned <= 0)
                ? new List<User>(0)
                : searchResults.ChildElements.OfType<ResultObject>().Select(resultRow => new User(resultRow.Id));
        }

        /// <summary>
        /// Expands the groups to users by recursive search
        /// </summary>
        /// <param name="visiblity">The visiblity.</param>
        public Visibility ExpandGroups(Visibility visiblity) {
            // Mutates and returns the same Visibility instance, appending each group's member
            // query result to Users.
            foreach (Group group in visiblity.Groups) {
                visiblity.Users.AddRange(GetUsersByGroup(group));
            }
            // Groups are cleared only after the loop, because clearing inside the foreach would
            // break its enumeration; afterwards the visibility lists users only.
            visiblity.Groups.Clear();
            // Users is replaced by a new list, so code holding the old list reference no longer
            // sees later changes.
            visiblity.Users = visiblity.Users.Distinct().ToList();
            return visiblity;
        }

        /// <summary>
        /// Gets the specified user.
        /// </summary>
        /// <param name="fullId">The full id.</param>
        /// <returns>Instance of user.</returns>

        public User GetUser(string fullId) {
            ISelvanoWebServiceDataProvider dataProvider = this.dataProvider;
            if (dataProvider == null) {
                return null;
            }
            // The full id in brackets addresses a single object, and the attribute list matches
            // GetAllUsers.
            var resultSet = dataProvider.ExecuteQuery(string.Format("[{0}]", fullId), "name, fullname, description, typename, telephone, prettyname, productpermissions, email, ingroups, productpermissionmethod");
            if (resultSet.TotalResultsReturned <= 0) {
                return null;
            }
            // Exactly one result builds a User. Zero results already returned null above, and two
            // or more are logged as an error and also give null.
            if (1 == resultSet.TotalResultsReturned) {
                this.Logger.Debug("GetUser(fullId:{0}): Found {1} users.", fullId, resultSet.TotalResultsReturned);
                return ObjectFactory.CreateObject<User>(resultSet.ChildElements.OfType<ResultObject>().First());
            }
            this.Logger.Error("GetUser(fullId:{0}): Found {1} users.", fullId, resultSet.TotalResultsReturned);
            return null;           
        }
    }
}
