#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Serialization;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;

#endregion

namespace Selvano.ProcessAnalyzer.Common.CoreObject {
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class Report {
        private string sheetName;

        [DataMember]
        public Dictionary<string, string> Settings;
        private AnalysisSettings analysisSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="Report"/> class from a service object.
        /// </summary>
        /// <param name="modelId">The identifier of the model in which the report is bound too.</param>
        /// <param name="viewId">The identifier of the view in which the report is bound too. Optional.</param>
        /// <param name="name">The name of the report.</param>
        /// <param name="sheetName">The name of the sheet to be used in the Excel export.</param>
        /// <param name="description">Textual description of the report.</param>
        /// <param name="flags">Unused.</param>
        /// <param name="id">The unique identifier of the report. Not yet in DB will be 0.</param>
        /// <param name="createdDate">Timestamp of date of creation.</param>
        /// <param name="createdByUserId">Identifier of the user that created the report.</param>
        /// <param name="lastModifiedDate">Timestamp of date of last modification.</param>
        /// <param name="lastModifiedByUserId">Identifier of the user that made the last modification.</param>
        /// <param name="publishMode">The publish mode of the report.</param>
        /// <param name="nOpens">Number of times the report has been opened in client</param>
        private Report(long modelId, long? viewId, long id, string name, string sheetName, string description, int flags, DateTime createdDate, int createdByUserId, DateTime lastModifiedDate, int lastModifiedByUserId, int publishMode, long nOpens) {
            Id = id;
            ModelId = modelId;
            ViewId = viewId;
            Name = name;
            SheetName = sheetName;
            Description = description;
            Flags = flags;
            CreatedDate = createdDate;
            CreatedByUserId = createdByUserId;
            // MinValue means the report was never modified, so the last-modified fields fall back
            // to the creation date and creator.
            if (lastModifiedDate == DateTime.MinValue) {
                LastModifiedDate = createdDate;
                LastModifiedByUserId = createdByUserId;
            }
            else {
                LastModifiedDate = lastModifiedDate;
                LastModifiedByUserId = lastModifiedByUserId;
            }
            NOpens = nOpens;
            // Out-of-range values from a newer server become Unsupported. Such a report cannot be
            // exported, and HasCurrentUserModifyPermissions always returns false for it.
            PublishMode = Functions.IsInEnumRange<PublishMode>(publishMode) ? (PublishMode) publishMode : PublishMode.Unsupported;
            Settings = new Dictionary<string, string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Report"/> class 
        /// that does not support saving to database, since for use of other plugins.
        /// </summary>
        /// <param name="name">The name of the report.</param>
        /// <param name="ids">The model and view identifier of the report. View id is optional.</param>
        /// <param name="userId">The user identifier of the creator.</param>
        /// <param name="settings">Settings associated with this report. No default values!</param> 
        public Report(string name, ModelViewId ids, int userId, IDictionary<string, string> settings) {
            // Null ids give model 0 and no view.
            ModelId = ids?.ModelId ?? 0;
            ViewId = ids?.ViewId;
            Name = name;
            Description = "";
            Flags = 0;
            // Both timestamps share one DateTime.Now value, so a new report starts unmodified.
            CreatedDate = LastModifiedDate = DateTime.Now;
            CreatedByUserId = LastModifiedByUserId = userId;
            PublishMode = PublishMode.BookmarkAfterwards;
            NOpens = 0;
            Settings = new Dictionary<string, string>(settings);
            // The sheet name comes from the analysis name read from Settings, so Settings must be
            // assigned first.
            SheetName = AnalysisName;
        }

        public void RefreshCache(ICoreInterface core) {
            if (core != null)
                core.ViewCache.Add(this);
        }

        /// <summary>
        /// Creates a new <see cref="Report" /> from a service report object.
        /// </summary>
        public static Report CreateFromServiceObject(ServiceReference.Report report, ICoreInterface core = null) {
            // The initializer replaces the empty Settings dictionary created by the constructor.
            var ret = new Report(report.ModelId, report.ViewId, report.Id, report.Name, report.SheetName, report.Description, report.Flags, report.CreatedDate, report.CreatedByUserId, report.LastModifiedDate, report.LastModifiedByUserId, (int)report.PublishMode, report.NOpens) {
                Settings = Functions.GetSafeParameters(report.Settings)
            };
            if (core != null)
                ret.RefreshCache(core);
            return ret;
        }

        /// <summary>
        /// Creates a new <see cref="Report" /> from a database reader.
        /// </summary>
        public static Report CreateFromDatabase(ICoreInterface core, SqlDataStackReader reader) {
            // The reader is positional, so these reads must follow the column order: model id,
            // view id, id, name, sheet name, description, flags, created date, creator, modified
            // date, modifier, publish mode, opens. A missing publish mode defaults to
            // BookmarkAfterwards.
            var report = new Report(reader.GetInt64(), reader.GetNullableInt64(), reader.GetInt64(), reader.GetString(), reader.GetStringDef(""), 
                reader.GetStringDef(""), reader.GetInt32Def(0), reader.GetDateTime(DateTime.MinValue), reader.GetInt32Def(0),
                reader.GetDateTime(DateTime.MinValue), reader.GetInt32Def(0), reader.GetInt32Def((int)PublishMode.BookmarkAfterwards), reader.GetInt64Def(0));
            report.RefreshCache(core);
            return report;
        }

        /// <summary>
        /// Returns this object as a service report.
        /// </summary>
        /// <returns>Returns this object as a service report object.</returns>
        public ServiceReference.Report ToServiceObject() {
            // Settings is copied, so changes to the service object do not reach this report.
            return new ServiceReference.Report {
                Id = this.Id,
                ModelId = this.ModelId,
                ViewId = this.ViewId,
                Name = this.Name,
                Description = this.Description,
                Flags = this.Flags,
                CreatedDate = this.CreatedDate,
                CreatedByUserId = this.CreatedByUserId,
                LastModifiedDate = this.LastModifiedDate,
                LastModifiedByUserId = this.LastModifiedByUserId,
                PublishMode = this.PublishMode,
                SheetName = this.SheetName,
                Settings = new Dictionary<string, string>(Functions.GetSafeParameters(Settings)),
                NOpens = NOpens
            };
        }

        /// <summary>
        /// Gets the permissions the current user has for this report.  
        /// </summary>
        /// <returns>Gets all the permissions for the current user. Will never return <see cref="PermissionType.Unspecified" />.</returns>
        public IEnumerable<PermissionType> GetPermissionsForCurrentUser(ICoreInterface core) {
            if(ViewId != null) {
                // With a view, the creator or a bookmark or filter manager of that view gets full
                // rights. Otherwise the same check runs against the model.
                if (CreatedByUserId == core.SessionManager.CurrentUserId || core.SessionManager.UserHasPermissionForFilter(new[] { PermissionType.BookmarkManager }, ViewId.Value) || core.SessionManager.UserHasPermissionForFilter(new[] { PermissionType.FilterManager }, ViewId.Value))
                    return new[] { PermissionType.View, PermissionType.Delete };
            }
            else if(CreatedByUserId == core.SessionManager.CurrentUserId || core.SessionManager.UserHasPermissionForModel(new[] { PermissionType.BookmarkManager }, ModelId) || core.SessionManager.UserHasPermissionForModel(new[] { PermissionType.FilterManager }, ModelId))
                    return new[] { PermissionType.View, PermissionType.Delete };
           
            // Others may only view a report that is not BookmarkAfterwards. For a
            // BookmarkAfterwards report they get an empty set.
            if(PublishMode != PublishMode.BookmarkAfterwards)
                return new[] { PermissionType.View };

            return Enumerable.Empty<PermissionType>();
        }

        public bool HasCurrentUserModifyPermissions(ICoreInterface core) {
            // Delete permission alone is not enough. An Unsupported publish mode always blocks
            // modification.
            return PublishMode != PublishMode.Unsupported && GetPermissionsForCurrentUser(core).Contains(PermissionType.Delete);
        }

        /// <summary>
        /// Gets whether the current user should be able to see and use this report.
        /// </summary>
        /// <returns>True if the current user could view this report, false otherwise.</returns>
        public bool IsVisibleForCurrentUser(ICoreInterface core) {
            return GetPermissionsForCurrentUser(core).Contains(PermissionType.View);
        }

        public string GetPrettyName(Translator translator) {
            return string.Format(translator.Translate("{0} on {1} by {2}"), Name, LastModifiedDate, LastModifiedBy);
        }

        public void AddSetting(string key, string value) {
            Settings[key] = value;
        }

        public static string CreateAutomaticName() {
            // The quoted separators keep the text "Bookmark yyyy-MM-dd HH:mm:ss" in local time,
            // whatever the culture.
            return string.Format("Bookmark {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
        }

        public static bool ValidateSheetName(string text, out string validated) {
            // Null counts as valid and stays null.
            if(text == null) {
                validated = null;
                return true;
            }
            // Each of : \ / ? * [ ] " ' is replaced by a space. For example, "Q1/Q2" gives "Q1 Q2"
            // and returns false because the text changed.
            validated = Regex.Replace(text, string.Format("[{0}]", ":\\\\/\\?\\*\\[\\]\"'"), " "); 
            return text.Equals(validated);
        }

        public void ExportToXml(XmlWriter xmlWriter) {
            // Unsupported reports cannot be written, because their publish mode would not
            // round-trip.
            if(PublishMode == PublishMode.Unsupported) throw UnsupportedOperation.Make("Unable to export a report having state unsupported by the used server version.", "Unsupported operation.");
            xmlWriter.WriteStartElement("report");
            // Invariant culture keeps numbers readable by the Convert calls in CreateFromXml.
            xmlWriter.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            if(ViewId != null) xmlWriter.WriteAttributeString("viewId", ViewId.Value.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("name", Name);
            xmlWriter.WriteAttributeString("description", Description);
            // User names go through NameConverter. Import reads them but rebuilds the report from
            // the ids only.
            xmlWriter.WriteAttributeString("createdBy", CreatedBy);
            xmlWriter.WriteAttributeString("createdByUserId", CreatedByUserId.ToString(CultureInfo.InvariantCulture));
            // The "s" sortable format is parsed back with the invariant culture on import.
            xmlWriter.WriteAttributeString("createdDate", CreatedDate.ToString("s"));
            xmlWriter.WriteAttributeString("lastModifiedBy", LastModifiedBy);
            xmlWriter.WriteAttributeString("lastModifiedByUserId", LastModifiedByUserId.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("lastModifiedDate", LastModifiedDate.ToString("s"));
            xmlWriter.WriteAttributeString("publishMode", ((int)PublishMode).ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("sheetName", SheetName);

            if (Settings != null) {
                xmlWriter.WriteStartElement("settings");
                Functions.WriteToFlatXml(Settings, xmlWriter);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }

        public static Report CreateFromXml(ICoreInterface core, XmlTextReader reader, long modelId, int userId, bool importingFromOtherDatabase) {
            var createdByUserId = Convert.ToInt32(reader.GetAttribute("createdByUserId"));
            // When importing from another database, only the importing user's own reports are
            // taken. Others return null, so callers must skip null results.
            if(importingFromOtherDatabase && createdByUserId != userId) return null;
            var id = Convert.ToInt64(reader.GetAttribute("id"));
            var viewIdAtr = reader.GetAttribute("viewId");
            var viewId = !string.IsNullOrEmpty(viewIdAtr) ? (long?)Convert.ToInt64(viewIdAtr) : null;
            var name = reader.GetAttribute("name");
            var description = reader.GetAttribute("description");
            var createdBy = reader.GetAttribute("createdBy");
            var createdDate = Convert.ToDateTime(reader.GetAttribute("createdDate"), CultureInfo.InvariantCulture);
            var lastModifiedBy = reader.GetAttribute("lastModifiedBy");
            var lastModifiedByUserId = Convert.ToInt32(reader.GetAttribute("lastModifiedByUserId"));
            var lastModifiedDate = Convert.ToDateTime(reader.GetAttribute("lastModifiedDate"), CultureInfo.InvariantCulture);
            var publishMode = Convert.ToInt32(reader.GetAttribute("publishMode"));
            var sheetName = reader.GetAttribute("sheetName");

            // ReadToDescendant moves the reader into the settings element. Without that element,
            // Settings stays null, and ExportToXml then writes no settings block.
            var settings = reader.ReadToDescendant("settings") ? Functions.ReadFromFlatXml<string, string>(new Dictionary<String, String>(), reader) : null;
            // Ids from another database mean nothing here, so the modifier is set to the creator,
            // who is known to be the importing user.
            if (importingFromOtherDatabase)
                lastModifiedByUserId = createdByUserId;
            // Flags and the open count are not carried over by import and start at 0.
            return new Report(modelId, viewId, id, name, sheetName, description, 0, createdDate, createdByUserId, lastModifiedDate, lastModifiedByUserId, publishMode, 0) {
                Settings = settings
            };
        }

        public void ApplyIdMapping(IdMapper idMapper, int? userIdOverride, int? streamVersion = null) {
            // With an override, both creator and modifier become that user.
            if (userIdOverride != null)
                LastModifiedByUserId = CreatedByUserId = (int) userIdOverride;
            // A view-bound report is moved to the mapped target view. A model-level report keeps a
            // null view.
            ViewId = ViewId != null ? idMapper.GetTargetView(ViewId.Value) : ViewId;
            var analysisSettings = Analysis.AnalysisSettings.Factory.CreateFrom(Settings);
            // Streams older than version 6 store this key in a form that is dropped before ids are
            // remapped.
            if (streamVersion != null && streamVersion < 6)
                analysisSettings.Remove("SelectedAttributeValueCategories");
            analysisSettings.ApplyIdMapping(idMapper);
            Settings = analysisSettings;
        }

        public string AnalysisName => AnalysisSettings.AnalysisName;

        protected string GetIdAsString(Type objectType, long? id) {
            if(id == null) return null;
            // Without a converter, the plain id is used. For example, user 42 becomes "42".
            return NameConverter != null ? NameConverter(objectType, id.Value) : id.Value.ToString(CultureInfo.InvariantCulture);
        }

        public Func<Type, long, string> NameConverter { get; set; }

        private AnalysisSettings AnalysisSettings {
            get {
                // Built lazily from Settings on first access only.
                if (analysisSettings == null)
                    lock (this)
                        analysisSettings = AnalysisSettings.Factory.CreateFrom(Settings);
                return analysisSettings;
            }
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public long ModelId { get; set; }

        [DataMember]
        public long? ViewId { get; set; }

        /// <summary>
        /// The first argument of the ModelViewId is always null here.
        /// </summary>
        public ModelViewId ModelViewId => new ModelViewId((long?)null, ModelId, ViewId);

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string SheetName {
            get { return sheetName; }
            // The cleaned text is always stored, even when validation fails. The return value is
            // ignored here.
            set {ValidateSheetName(value, out sheetName);}
        }

        [DataMember]
        public string Description { get; set; }
        
        [DataMember]
        public DateTime CreatedDate { get; private set; }


        [DataMember]
        public int CreatedByUserId { get; set; }

        public string CreatedBy => GetIdAsString(typeof(User), CreatedByUserId);

        [DataMember]
        public DateTime LastModifiedDate { get; private set; }

        [DataMember]
        public int LastModifiedByUserId { get; set; }

        public string LastModifiedBy => GetIdAsString(typeof(User), LastModifiedByUserId);


        [DataMember]
        public PublishMode PublishMode { get; set; }

        [DataMember]
        public int Flags { get; private set; }

        [DataMember]
        public long NOpens { get; private set; }


        /// <summary>
        /// Id 0 marks a report that has not been saved yet.
        /// </summary>
        public bool IsInDatabase => Id != default;
        

    }
}
