/*
 * A user's groups are found by running an InGroups query on the user's object id through the data
 * provider. The result is an empty list when no provider is set or the query returns nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public partial class UserManager
    {
        /// <summary>
        /// Gets the groups of a user.
        /// </summary>
        /// <param name="userInGroups">The user.</param>
        /// <returns>The collection of groups the given user is in.</returns>
        public IEnumerable<Group> GetGroupsByUser(User userInGroups) {
            // The field is copied into a local so that the null check and the query use the same
            // provider.
            ISelvanoWebServiceDataProvider dataProvider = this.dataProvider;
            if (dataProvider == null) {
                return new List<Group>(0);
            }
            // Example: object id 42 gives the query [42].InGroups, asking for id and name. Only
            // the id is kept in each Group.
            var searchResults = dataProvider.ExecuteQuery(string.Format("[{0}].InGroups", userInGroups.ObjectId), "id, name");
            // The non-empty branch returns a lazy sequence over the rows that are ResultObject.
            // Other child elements are dropped.
            return (searchResults.TotalResultsReturned <= 0)
                ? new List<Group>(0)
                : searchResults.ChildElements.OfType<ResultObject>().Select(resultRow => new Group(resultRow.Id));
        }
    }
}
