using System.Collections.Generic;

namespace Selvano.WebServices.BaseInterface
{
    /// <summary>
    /// An interface for a utility class that manages word reports.
    /// </summary>
    public interface IWordReportManager
    {
        /// <summary>
        /// Generates a word report for the given publisher.
        /// This method should run asynchronously to avoid blocking the main thread.
        /// </summary>
        /// <param name="publisherId">Identifier of an online publisher object.</param>
        /// <returns>True if generation is successful, false otherwise.</returns>
        bool Generate(string publisherId);

        /// <summary>
        /// Call when generating without saving. The report is saved separately once the user choses to doo so.
        /// </summary>
        /// <param name="publisherId">Identifier of an online publisher object.</param>
        /// <returns>True if generation is successful, false otherwise.</returns>
        bool SaveReport(string publisherId);

        /// <summary>
        /// Fetches details of all 'word report publishers'.
        /// </summary>
        /// <returns>A dictionary where the key is an object identifier and the value is the name of the object.</returns>
        Dictionary<string, string> GetPublishers();

        /// <summary>
        /// Initilizes WordReportManager with client data.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="sessionId"></param>
        /// <param name="loggerModule"></param>
        /// <param name="fullId"></param>
        /// <param name="reportFileFormatString"></param>
        void Init(IService client, string sessionId, string loggerModule, string fullId, int reportFileFormatString);

        /// <summary>
        /// Sets the report's status flag.
        /// </summary>
        void UpdateStatus(bool status);

        /// <summary>
        /// Fetches info if report was created for each user separately or common for all users.
        /// </summary>
        /// <returns>True if created for each user separately, false otherwise.</returns>
        bool GetIsPublishedForEachUserSeparately();

        /// <summary>
        /// Fetches info about the word report author.
        /// </summary>
        /// <returns>Tuple: Item1 - object ID of the word report author, Item2 - atribute string value storing the word report author.</returns>
        System.Tuple<string, string> GetAuthor();

        /// <summary>
        /// Gets stringified ID's of Word Report attachments that may be removed.
        /// </summary>
        /// <returns>Stringified ID's of Word Report attachments.</returns>
        string GetReportsToRemove();

        /// <summary>
        /// Delets all old report versions to save space.
        /// </summary>
        /// <param name="ids">ID's of attachments that need to be deleted.</param>
        void RemoveOldReports(string ids);
    }
}
