using Selvano.Utils;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// Represents context in which Workflow is working.
    /// </summary>
    public interface IWorkflowContext
    {
        /// <summary>
        /// Gets the manager instance.
        /// </summary>
        /// <returns>The WorkflowManager instance.</returns>
        IWorkflowManager GetManager();

        /// <summary>
        /// Gets the user ID for this context.
        /// If ticket is not set or is 0, then the get the user ID returned by the manager class.
        /// If ticket is set and positive, then the WorkflowManager takes the user ID from corresponding ticket.
        ///  </summary>
        /// <returns>The user ID.</returns>
        int GetUserId();

        /// <summary>
        /// Gets the ticket ID for this context.
        /// </summary>
        /// <returns>The ticket ID.</returns>
        string GetTicketId();

        /// <summary>
        /// Adds "Triggering workflow'" key pair in options.
        /// </summary>
        /// <param name="options">Options passed by a trigger.</param>
        void AddOriginToOptions(ref string options);
    }
}
