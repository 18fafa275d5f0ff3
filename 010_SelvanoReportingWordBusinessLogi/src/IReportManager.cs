using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using System;
using System.IO;

namespace Selvano.Reporting.Word.BusinessLogic
{
    public interface IReportManager
    {
        /// <summary>
        /// Takes the template's full dotted id and returns the template object.
        /// </summary>
        ReportTemplate GetReportTemplate(string fullId);

        /// <summary>
        /// Gets the name of the report template.
        /// </summary>
        /// <param name="fullId">The string Id of the object to query</param>
        /// <returns>The template name as string.</returns>

        string GetReportTemplateName(string fullId);

        /// <summary>
        /// Gets the report template visibility.
        /// </summary>
        /// <param name="fullId">The string Id of the object to query</param>

        Visibility GetReportTemplateVisibility(string fullId);

        /// <summary>
        /// Sets the report visibility.
        /// </summary>
        /// <param name="fullId">The full id.</param>
        /// <param name="visibility">The visibility object</param>
        /// <param name="isPublishedForEachUsersSeparately">if set to <c>true</c> [is published for each users separately].</param>
        /// <param name="publisherId">The publisher id.</param>
        void SetReportVisibility(string fullId, Visibility visibility, bool isPublishedForEachUsersSeparately, string publisherId);

        /// <summary>
        /// Sets the report category.
        /// </summary>
        /// <param name="fullId">The full id.</param>
        /// <param name="category">The category.</param>
        void SetReportCategory(string fullId, string category);

        /// <summary>
        /// Removes all the existing reports for a given template template.
        /// </summary>
        /// <param name="fullId">The full id.</param>

        void RemoveAllReportsForTemplate(string fullId);

        /// <summary>
        /// Removes a comma separated list of report objects.
        /// </summary>
        /// <param name="fullIdList">A comma separated list of full id strings.</param>

        void RemoveReportsById(string fullIdList);

        /// <summary>
        /// Gets a semi colon separate list of report ids under the given template
        /// </summary>
        /// <param name="fullId">The given object</param>
        /// <returns>A string list of ids, not including this</returns>

        string GetReportIdsForTemplate(string fullId);

        /// <summary>
        /// Creates a report for the given template.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="templateName">Name of the template.</param>
        /// <returns>CompleteId of the created report</returns>

        string CreateReportForTemplate(string id, string templateName);

        /// <summary>
        /// Sets the report content.
        /// </summary>
        /// <param name="fullId">The full id.</param>
        /// <param name="data">The data.</param>
        /// <param name="fileName">Name of the file.</param>
        void SetReportContent(string fullId, MemoryStream data, string fileName);

        /// <summary>
        /// Sets the last generation status.
        /// </summary>
        /// <param name="fullId">The full id.</param>
        /// <param name="isSuccessful">if set to <c>true</c> [is successful].</param>
        /// <param name="timeStamp">The time stamp.</param>
        void SetLastGenerationStatus(string fullId, bool isSuccessful, DateTime timeStamp);
    }
}
