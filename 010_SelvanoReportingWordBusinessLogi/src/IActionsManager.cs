using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic
{
    /// <summary>
    /// Handles Selvano API calls about hyperlink actions 
    /// </summary>
    public interface IActionsManager
    {
        /// <summary>
        /// Returns the hyperlink actions tied to the object with the given full id.
        /// </summary>
        IEnumerable<Action> GetRelatedActions(string objectId);
    }
}
