using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.WebServices.BaseInterface;
using Selvano.Reporting.Word.Generation.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.Generation.Report;
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Manager for the report processing
    /// </summary>
    public class Manager : IWordReportManager
    {
        /// <summary>
        /// Interface for processing the report generation 
        /// </summary>
        private ReportProcessor reportProcessor;

        /// <summary>
        /// Property for this instance
        /// </summary>
        public static Manager Instance { get; private set; }

        /// <summary>
        /// Client for the web services
        /// </summary>
        public IService Client { get; private set; }
        
        /// <summary>
        /// Data for file
        /// </summary>
        private MemoryStream data;
        
        /// <summary>
        /// Initialise done in constructor in batch workers
        /// </summary>
        /// <param name="client">Web service client</param>
        /// <param name="sessionId">Session id</param>
        /// <param name="loggerModule">Module name for logging</param>
        /// <param name="fullId">Optiplaza full model id.</param>
        /// <param name="reportFileFormatId">Report Format id defined during scheduling.</param>
        public void Init(IService client, string sessionId, string loggerModule, string fullId, int reportFileFormatId)
        {
            Client = client;
            Instance = this;
            // Instance must be assigned before kernel initialization, because ConfigurationModule
            // reads Manager.Instance.Client.
            SingletonKernel.Initialize(new TraceSourceLoggerModule(loggerModule, @"Servers\Logs"), new ConfigurationModule());
            var reportFormat = ReportFormat.Docx;
            // A missing or unrecognized reportFileFormat setting falls back to Docx; case is
            // ignored.
            if (!Enum.TryParse(ConfigurationManager.AppSettings["reportFileFormat"], true, out reportFormat)) // default is Docx
            {
                reportFormat = ReportFormat.Docx;
            }
            
            // The template format comes from configuration, and the output format comes from the
            // scheduled format id.
            reportProcessor = new ReportProcessor(sessionId, client, reportFormat, this.ParseReportOutputFormat(reportFileFormatId, reportFormat), fullId);
        }
        
        // Converts the report format id to enumeration. Id 1 means Pdf, otherwise the template format is used.
        private ReportFormat ParseReportOutputFormat(int reportFileFormatString, ReportFormat templateFormat)
        {
            ReportFormat reportFormatToUse;
            // Only id 1 selects Pdf; 0 and every other id use the template format.
            switch (reportFileFormatString)
            {
                case 0:
                    reportFormatToUse = templateFormat;
                    break;
                case 1:
                    reportFormatToUse = ReportFormat.Pdf;
                    break;
                default:
                    reportFormatToUse = templateFormat;
                    break;
            
            }
            return reportFormatToUse;
        }
        
        /// <summary>
        /// Generates the report
        /// </summary>
        /// <param name="publisherId">Id of the publisher</param>
        /// <returns>Was the process successful</returns>
        public bool Generate(string publisherId)
        {
            //Get data for saving
            return this.reportProcessor.ReportProcess(publisherId, out this.data);
        }
        
        /// <summary>
        /// Saves the generated report. 
        /// </summary>
        ///<param name="publisherId">Id of the publisher</param>
        /// <returns>Was the process successful</returns>
        public bool SaveReport(string publisherId)
        {
            //Save
            return this.reportProcessor.SaveReport(publisherId, this.data);
        }

        /// <summary>
        /// Gets publishers data
        /// </summary>
        /// <returns>List of ids and names of different publishers</returns>
        public Dictionary<string, string> GetPublishers()
        {
            // Keys are publisher names, so two publishers with the same name make ToDictionary
            // throw.
            return this.reportProcessor.GetPublishers().ToDictionary(user => user.Name, user => user.ObjectId);
        }

        /// <summary>
        /// Should you publish the report to each user separately?
        /// </summary>
        public bool GetIsPublishedForEachUserSeparately()
        {
            return this.reportProcessor.IsPublishedForEachUserSeparately();
        }

        /// <summary>
        /// Updates the status to distribution list
        /// </summary>
        /// <param name="status">Is the publish succesful or not</param>
        public void UpdateStatus(bool status)
        {
            this.reportProcessor.UpdateStatus(status);
        }

        /// <summary>
        /// Gets the user on who behalf the operations are done
        /// </summary>
        /// <returns>Name and email of the author</returns>
        public Tuple<string, string> GetAuthor()
        {
            return this.reportProcessor.GetAuthor();            
        }

        /// <summary>
        /// Gets the reports that need to be removed
        /// </summary>
        /// <returns>Ids of the poll objects</returns>
        public string GetReportsToRemove()
        {
            return this.reportProcessor.GetReportsToRemove();
            
        }

        /// <summary>
        /// Removes old reports by id
        /// </summary>
        /// <param name="ids"></param>
        public void RemoveOldReports(string ids)
        {
            this.reportProcessor.RemoveOldReports(ids);
        }
    }
}
