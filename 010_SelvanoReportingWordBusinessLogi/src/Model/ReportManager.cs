/*
 * Reads and writes report templates and generated reports through an injected web-service data
 * provider, mapping named object properties to and from ReportTemplate, Visibility, User and Group
 * objects. Every public method first checks the provider and, when it is null, returns null, an
 * empty string or nothing instead of calling out. GetReportTemplate builds a full template partly
 * by calling the name, visibility and category getters, while the setter methods write flags,
 * timestamps, category and visibility back as string properties. Failures in template loading,
 * report creation and visibility setting are logged at debug level and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public class ReportManager : ObjectManagerBase, IReportManager
    {
        private readonly ISelvanoWebServiceDataProvider dataProvider;

        [Inject]
        public ReportManager(ISelvanoWebServiceDataProvider dataProvider, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
            : base(objectFactoryInstance, loggerInstance)
        {
            this.dataProvider = dataProvider;
        }

        /// <summary>
        /// Hands the constructor-injected provider to the base class as its default, so both work
        /// against the same instance.
        /// </summary>
        protected override ISelvanoWebServiceDataProvider DefaultDataProvider
        {
            get
            {
                return dataProvider;
            }
        }

        public ReportTemplate GetReportTemplate(string fullId)
        {
            try
            {
                if (dataProvider == null)
                {
                    return null;
                }

                // The initializer makes one provider call per property, so loading a template
                // costs several round trips, and any failing call aborts the whole construction.
                return new ReportTemplate(fullId)
                {
                    Name = GetReportTemplateName(fullId),
                    TemplateFile = dataProvider.GetBinaryData(fullId, null, null),
                    IsTemplateOverWriting = Convert.ToBoolean(Int16.Parse(dataProvider.GetProperty(fullId, "history"))),
                    IsPublishedForEachUserSeparately = Convert.ToBoolean(Int16.Parse(dataProvider.GetProperty(fullId, "publishedforeachuserseparately"))),
                    Publisher = new User(dataProvider.GetProperty(fullId, "publisher"))
                    {
                        Name = dataProvider.GetProperty(fullId, "publisher.name")
                    },
                    Visibility = GetReportTemplateVisibility(fullId),
                    Category = GetReportTemplateCategory(fullId)
                };
            }
            catch (Exception e)
            {
                Logger.Debug("Getting report template for: {0} failed. {1}", fullId, e.Message);
                // A bare throw keeps the original stack trace after the debug log line.
                throw;
            }
        }

        public string GetReportTemplateName(string fullId)
        {
            if (dataProvider == null)
                return null;

            return dataProvider.GetProperty(fullId, "name");
        }

        public string GetReportTemplateCategory(string fullId)
        {
            if (dataProvider == null)
                return null;

            return dataProvider.GetProperty(fullId, "category");
        }

        public Visibility GetReportTemplateVisibility(string fullId)
        {
            if (dataProvider == null)
                return null;

            // The publish type is requested with "EnumAsNumber=true", so Enum.Parse receives a
            // numeric string such as "2" and maps it to the VisibilityType member with that value.
            var visibility = new Visibility()
            {
                Type = (VisibilityType) Enum.Parse(typeof (VisibilityType), dataProvider.GetProperty(fullId, "publishtype", "EnumAsNumber=true"))
            };

            // Holds a comma-separated id list, the same form SetReportVisibility writes, which is
            // wrapped in brackets below to form the query text.
            string visibleForUsers = dataProvider.GetProperty(fullId, "visibleforusers");


            // The same id list is queried twice, once filtered by "NOT isgroup" for users and once
            // by "isgroup" for groups; Users or Groups stays unset when its query returns nothing.
            var visibleUsersAndGroups = dataProvider.ExecuteQuery(string.Format("[{0}]", visibleForUsers), "NOT isgroup", string.Empty, string.Empty, string.Empty);
            if (visibleUsersAndGroups.TotalResultsReturned > 0)
            {
                visibility.Users = visibleUsersAndGroups.ChildElements.OfType<ResultObject>().Cast<ResultObject>().Select(resultObject => new User(resultObject.Id)).ToList();
            }

            visibleUsersAndGroups = dataProvider.ExecuteQuery(string.Format("[{0}]", visibleForUsers), "isgroup", string.Empty, string.Empty, string.Empty);
            if (visibleUsersAndGroups.TotalResultsReturned > 0)
            {
                visibility.Groups = visibleUsersAndGroups.ChildElements.OfType<ResultObject>().Cast<ResultObject>().Select(resultObject => new Group(resultObject.Id)).ToList();
            }
            return visibility;
        }

        public void RemoveAllReportsForTemplate(string fullId)
        {
            if (dataProvider == null)
            {
                return;
            }

            // "resultreports" holds the ids of reports generated from this template; a null or
            // empty list skips the removal call.
            string fullIdList = dataProvider.GetProperty(fullId, "resultreports");
            if (!string.IsNullOrEmpty(fullIdList))
            {
                dataProvider.RemoveObjects(fullIdList, string.Empty);
            }
        }

        public void RemoveReportsById(string fullIdList)
        {
            if (dataProvider == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(fullIdList))
            {
                dataProvider.RemoveObjects(fullIdList, string.Empty);
            }
        }

        /// <summary>
        /// Returns the same "resultreports" list that RemoveAllReportsForTemplate deletes, so
        /// callers can pick ids and pass them to RemoveReportsById; without a provider it returns
        /// string.Empty rather than null.
        /// </summary>
        public string GetReportIdsForTemplate(string fullId)
        {
            if (dataProvider == null)
            {
                return string.Empty;
            }
            return dataProvider.GetProperty(fullId, "resultreports");
        }

        public string CreateReportForTemplate(string id, string templateName)
        {
            try
            {
                if (dataProvider == null)
                {
                    return null;
                }

                // Builds a one-row jagged array of name/value pairs so the new report records the
                // template id under "initiatingreporttemplate".
                var initiatingReporTemplateProperties = new String[1][];
                initiatingReporTemplateProperties[0] = new string[2];
                initiatingReporTemplateProperties[0][0] = "initiatingreporttemplate";
                initiatingReporTemplateProperties[0][1] = id;

                // Creates a "wordreport" object named after the template and returns the
                // provider's string result; the "PO" argument and the "ClearParents=true" option
                // are passed through as they stand.
                return dataProvider.CreateObject("PO", "wordreport", templateName, null, initiatingReporTemplateProperties, "ClearParents=true");
            }
            catch (Exception e)
            {
                Logger.Debug("Saving report to DB for template {0}({1}) failed. {2}", id, templateName, e.Message);
                throw;
            }
        }

        public void SetReportContent(string fullId, MemoryStream data, string fileName)
        {
            if (dataProvider == null)
            {
                return;
            }
            dataProvider.SetBinaryData(fullId, "reportdata", data, fileName);
        }



        public void SetLastGenerationStatus(string fullId, bool isSuccessful, DateTime timeStamp)
        {
            if (dataProvider == null)
            {
                return;
            }
            // Convert.ToInt32 stores success as "1" and failure as "0".
            dataProvider.SetProperty(fullId, "lastgenerationstatus", Convert.ToInt32(isSuccessful).ToString());
            // The fixed pattern keeps whole seconds only and writes no time-zone offset, so
            // fractions of a second and the DateTime kind are lost.
            dataProvider.SetProperty(fullId, "lasttimepublished", XmlConvert.ToString(timeStamp, "yyyy-MM-ddTHH:mm:ss"));
        }

        public void SetReportCategory(string fullId, string category)
        {
            if (dataProvider == null)
            {
                return;
            }
            dataProvider.SetProperty(fullId, "category", category);
        }

        public void SetReportVisibility(string fullId, Visibility visibility, bool isPublishedForEachUsersSeparately, string publisherId)
        {
            try
            {
                if (dataProvider == null)
                {
                    return;
                }
                // When each user gets a separate copy, the publish type is forced to 2 and
                // visibility is narrowed to the publisher alone, and the passed Visibility is not
                // read.
                if (isPublishedForEachUsersSeparately)
                {
                    dataProvider.SetProperty(fullId, "publishtype", "2");
                    dataProvider.SetProperty(fullId, "visibleforusers", publisherId);
                }
                else
                {
                    // Writes the enum's numeric value, matching the numeric form
                    // GetReportTemplateVisibility parses back.
                    dataProvider.SetProperty(fullId, "publishtype", ((Int32) visibility.Type).ToString());
                    // Only SelectedUsers writes a user list; the other known types leave any
                    // existing "visibleforusers" value untouched, and an undefined type throws
                    // after "publishtype" has already been written.
                    switch (visibility.Type)
                    {
                        case VisibilityType.Creator:
                        case VisibilityType.Unknown:
                        case VisibilityType.Everyone:
                            break;
                        case VisibilityType.SelectedUsers:
                            // User ids are joined with commas, so users "a" and "b" become "a,b".
                            dataProvider.SetProperty(fullId, "visibleforusers", String.Join(",", visibility.Users.Select(x => x.Id).ToArray()));
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Setting properties 'publishtype, visibleforusers' for report {0} failed.", fullId, e.Message);
                throw;
            }
        }
    }
}
