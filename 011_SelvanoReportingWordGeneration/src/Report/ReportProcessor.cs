/*
 * Generates one Word report from a stored template and stores it through the report manager. The
 * constructor sets the session id, resolves the generator and managers from the Ninject kernel,
 * registers itself as the generator's process listener and loads the template by id. Every other
 * method relies on that loaded template. Generation and storage run either in one call,
 * ReportProcess(publisherId), or as ReportProcess with an out stream followed by SaveReport. The
 * remaining methods read template settings for the caller: publishers, author, report ids to
 * replace and the last generation status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.WebServices.BaseInterface;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    public class ReportProcessor : IReportProcessListener
    {
        #region Public

        /// <summary>
        /// Loaded once in the constructor. ReportProcess(publisherId) overwrites its Visibility
        /// with the expanded groups, and later reads such as GetPublishers see that value.
        /// </summary>
        public ReportTemplate template;

        public ReportProcessor( string sessionId, IService serviceClient, ReportFormat inputTemplateFormat, ReportFormat outputReportFormat, string fullId )
        {
            // The logger is created first. The session id is then written onto the kernel's
            // ISessionConfiguration after a cast to SessionConfiguration, which throws
            // InvalidCastException if another implementation is bound.
            logger = SingletonKernel.Instance.Components.Get<ILoggerFactory>().GetLogger( GetType() );
            ( (SessionConfiguration)SingletonKernel.Instance.Get<ISessionConfiguration>() ).SessionId = sessionId;

            inputFormat = inputTemplateFormat;
            outputFormat = outputReportFormat;

            // The generator is resolved with a "reportFormat" context variable holding the input
            // format, which is made available to the binding that supplies it.
            reportGenerator = SingletonKernel.Instance.Get<IReportGenerator>( 
                Ninject.Core.Parameters.With.Parameters.ContextVariable( "reportFormat", inputFormat ) );

            userManager = SingletonKernel.Instance.Get<IUserManager>();
            reportManager = SingletonKernel.Instance.Get<IReportManager>();
            
            // Registering this instance gives the generator access to this instance's
            // IsCancelPending and ProcessUpdated members.
            reportGenerator.ProcessListener = this;
            client = serviceClient;

            template = reportManager.GetReportTemplate( fullId );
        }

        public string ReportFileName { get; private set; }

        /// <summary>
        /// Returns false, so any loop that checks this listener for cancellation runs to its end.
        /// </summary>
        public bool IsCancelPending
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Only renders the report; SaveReport stores it. data starts as an empty stream. If
        /// generation throws, the message is logged at Info level, data stays that empty stream and
        /// false is returned. Each call wraps the template bytes in a new WordDocument opened with
        /// the input format.
        /// </summary>
        public bool ReportProcess( string publisherId, out MemoryStream data )
        {
            bool success = false;
            data = new MemoryStream();
            try
            {
                data = reportGenerator.GenerateReport( new WordDocument( new MemoryStream( template.TemplateFile.Content ), inputFormat.ToFormatType() ), inputFormat.ToFormatType(), outputFormat );
                success = true;
            }
            catch ( Exception e )
            {
                logger.Info( "Report processing failed. Template id: {0}. {1}", template.Id, e.Message );
            }

            return success;
        }

        /// <summary>
        /// Stores data as a new report for the template in a fixed order: create the report object,
        /// set visibility from the template's groups expanded to users, set the category, then
        /// attach the content named "report." plus the output format name. template.Visibility
        /// itself is left unchanged. Any exception is logged and returns false.
        /// </summary>
        public bool SaveReport( string publisherId, MemoryStream data )
        {
            bool success = false;
            try
            {
                string objectId = reportManager.CreateReportForTemplate( template.Id, template.Name );

                reportManager.SetReportVisibility( objectId, userManager.ExpandGroups( template.Visibility ), template.IsPublishedForEachUserSeparately, publisherId );

                reportManager.SetReportCategory( objectId, template.Category );
               
                reportManager.SetReportContent( objectId, data, "report." + outputFormat.ToString() );

                success = true;
            }
            catch ( Exception e )
            {
                logger.Info( "Report saving failed. Template id: {0}. {1}", template.Id, e.Message );
            }
            return success;
        }
        /// <summary>
        /// Generates and stores in one step, in the same order as ReportProcess followed by
        /// SaveReport. The difference is that the expanded visibility is written back into
        /// template.Visibility before use. A failure in either stage is logged and returns false.
        /// </summary>
        public bool ReportProcess( string publisherId )
        {
            bool success = false;
            try
            {
                MemoryStream data = reportGenerator.GenerateReport( new WordDocument( new MemoryStream( template.TemplateFile.Content ), inputFormat.ToFormatType() ), inputFormat.ToFormatType(), outputFormat );
                
                template.Visibility = userManager.ExpandGroups( template.Visibility );

                string objectId = reportManager.CreateReportForTemplate( template.Id, template.Name );

                reportManager.SetReportVisibility( objectId, template.Visibility, template.IsPublishedForEachUserSeparately, publisherId );

                reportManager.SetReportCategory( objectId, template.Category );
               
                reportManager.SetReportContent( objectId, data, "report." + outputFormat.ToString() );

                success = true;
            }
            catch ( Exception e )
            {
                logger.Info( "Report processing failed. Template id: {0}. {1}", template.Id, e.Message );
            }
            return success;
        }
        /// <summary>
        /// Records status with the current local time as the last generation result on the
        /// template's ObjectId.
        /// </summary>
        public void UpdateStatus( bool status )
        {
            reportManager.SetLastGenerationStatus( template.ObjectId, status, DateTime.Now );
        }

        public void ProcessUpdated( ReportGenerationStatus status )
        {
        }

        /// <summary>
        /// Example: with IsPublishedForEachUserSeparately set and a SelectedUsers visibility, the
        /// groups are expanded and each resulting user is fetched again by ObjectId, giving one
        /// entry per user. In every other case the list holds only template.Publisher.
        /// </summary>
        public List<User> GetPublishers()
        {
            List<User> publishers = new List<User>();
            if ( template.IsPublishedForEachUserSeparately )
            {
                if ( template.Visibility.Type == VisibilityType.SelectedUsers )
                {
                    publishers.AddRange( userManager.ExpandGroups( template.Visibility ).Users.Select( user => userManager.GetUser( user.ObjectId ) ) );
                }
                else
                {
                    publishers.Add( template.Publisher );
                }
            }
            else
            {
                publishers.Add( template.Publisher );
            }
            return publishers;
        }

        public bool IsPublishedForEachUserSeparately()
        {
            return template.IsPublishedForEachUserSeparately;
        }

        /// <summary>
        /// Item1 is the publisher's name and Item2 its ObjectId.
        /// </summary>
        public Tuple<string, string> GetAuthor()
        {
            return new Tuple<string, string>( template.Publisher.Name, template.Publisher.ObjectId );
        }

        /// <summary>
        /// Returns string.Empty when the template does not overwrite older reports. Otherwise it
        /// returns the id string the report manager gives for the template, in the form
        /// RemoveOldReports takes.
        /// </summary>
        public string GetReportsToRemove()
        {
            if ( !template.IsTemplateOverWriting )
            {
                return string.Empty;
            }

            return reportManager.GetReportIdsForTemplate( template.ObjectId );
        }

        public void RemoveOldReports( string ids )
        {
            reportManager.RemoveReportsById( ids );
        }

        #endregion

        #region Private

        private readonly IReportGenerator reportGenerator;
        private readonly ILogger logger;

        private IUserManager userManager;
        private IReportManager reportManager;
        private readonly ReportFormat inputFormat;
        private readonly ReportFormat outputFormat;
        private readonly IService client;

        #endregion
    }
}
