using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// A project (PA_PROJECT): a folder of models and child projects. Its ProjectId is its own id.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class Project : GenericModel, IRowDataObject
    {
        /// <summary>
        /// Bit 0 of PRO_FLAGS marks the project as deleted (archived).
        /// </summary>
        public const int FLAG_DELETED = 0x01;

        /// <summary>
        /// Parameter names understood when listing projects.
        /// </summary>
        public const string IncludeDeletedProjects = nameof(IncludeDeletedProjects);
        public const string IncludeNonDeletedProjects = nameof(IncludeNonDeletedProjects);

        [DataMember] public int Flags { get; set; }
        [DataMember] public string ConfigurationJson { get; set; }

        public bool IsDeleted => (Flags & FLAG_DELETED) == FLAG_DELETED;

        public Project(long id, long? parentId, string name, string description, DateTime? createdDate, int? createdBy,
            DateTime? lastModifiedDate, int? lastModifiedBy, DateTime? deletedDate, int? deletedBy, int flags, string configurationJson)
            : base(null, id)
        {
            ProjectId = id;
            ParentProjectId = parentId;
            Name = name;
            Description = description;
            CreatedDate = createdDate ?? DateTime.MinValue;
            CreatedByUserId = createdBy ?? 0;
            // A project that was never modified shows its creation data as the last modification.
            LastModifiedDate = lastModifiedDate ?? CreatedDate;
            LastModifiedByUserId = lastModifiedBy ?? CreatedByUserId;
            DeletedDate = deletedDate;
            DeletedByUserId = deletedBy;
            Flags = flags;
            ConfigurationJson = configurationJson;
        }

        /// <summary>
        /// A new project not yet in the database (id 0), created by the current user.
        /// </summary>
        public static Project CreateNew(ICoreInterface core, string name = "", string description = "", long? parentId = null)
        {
            return new Project(0, parentId, name, description, DateTime.Now, core?.SessionManager?.CurrentUserId, null, null, null, null, 0, null);
        }

        public static Project CreateFromDatabase(DbProject project) => project?.ToCoreProject();

        /// <summary>
        /// Reads the columns of the project list query in their order: id, parent id, name,
        /// description, compatibility version, created date/by, last modified date/by, deleted
        /// date/by, flags, then the counters (views, reports, analyses, events, cases, event types,
        /// event attribute types, case attribute types, models) and the default model and view ids.
        /// </summary>
        public static Project CreateFromDatabase(SqlDataStackReader reader)
        {
            var project = new Project(reader.GetInt64(), reader.GetNullableInt64(), reader.GetStringDef(""), reader.GetStringDef(""),
                null, null, null, null, null, null, 0, null);
            reader.GetValue(); // compatibility version
            project.CreatedDate = reader.GetDateTime(DateTime.MinValue);
            project.CreatedByUserId = reader.GetInt32Def(0);
            project.LastModifiedDate = reader.GetDateTime(project.CreatedDate);
            project.LastModifiedByUserId = reader.GetInt32Def(project.CreatedByUserId);
            project.DeletedDate = reader.GetNullableDateTime();
            project.DeletedByUserId = reader.GetNullableInt32();
            project.Flags = reader.GetInt32Def(0);
            project.NViews = reader.GetInt64Def(0);
            project.NReports = reader.GetInt64Def(0); // reports
            project.NAnalyses = reader.GetInt64Def(0);
            project.NEvents = reader.GetNullableInt64();
            project.NCases = reader.GetNullableInt64();
            project.NEventTypes = reader.GetNullableInt64();
            project.NEventAttributes = reader.GetNullableInt64();
            project.NCaseAttributes = reader.GetNullableInt64();
            project.NModels = reader.GetInt64Def(0);
            project.ModelId = reader.GetNullableInt64();
            project.DefaultViewId = reader.GetNullableInt64();
            return project;
        }

        public static Project CreateFromServiceObject(ICoreInterface core, Service.Client.ServiceReference.Project project)
        {
            if (project == null) return null;
            var result = new Project(project.Id, project.ParentProjectId, project.Name, project.Description, project.CreatedDate, project.CreatedByUserId,
                project.LastModifiedDate, project.LastModifiedByUserId, project.DeletedDate, project.DeletedByUserId, project.Flags, null)
            {
                ModelId = project.ModelId,
                DefaultViewId = project.DefaultViewId,
                NModels = project.NModels,
                NViews = project.NViews,
                NAnalyses = project.NAnalyses,
                NEvents = project.NEvents,
                NCases = project.NCases,
                NEventTypes = project.NEventTypes,
                NEventAttributes = project.NEventAttributes,
                NCaseAttributes = project.NCaseAttributes
            };
            return result;
        }

        /// <summary>
        /// From the project JSON of the REST service: id, projectId (the parent), identifier (the
        /// name), description, createdAt/By, updatedAt/By and configuration.
        /// </summary>
        public static Project CreateFromJson(JToken json)
        {
            var configuration = json["configuration"];
            return new Project((long)json["id"], (long?)json["projectId"], (string)json["identifier"], (string)json["description"] ?? "",
                (DateTime?)json["createdAt"], (int?)json["createdBy"], (DateTime?)json["updatedAt"], (int?)json["updatedBy"], null, null, 0,
                configuration == null || configuration.Type == JTokenType.Null ? null : configuration.ToString(Newtonsoft.Json.Formatting.None));
        }

        #region Native format

        /// <summary>
        /// &lt;project name="" description="" configuration="" scripts=""/&gt;; the scripts travel as
        /// their export JSON.
        /// </summary>
        public void ExportToXml(ICoreInterface core, XmlWriter xmlWriter, IEnumerable<Script> scripts)
        {
            xmlWriter.WriteStartElement("project");
            xmlWriter.WriteAttributeString("name", Name ?? "");
            xmlWriter.WriteAttributeString("description", Description ?? "");
            if (ConfigurationJson != null) xmlWriter.WriteAttributeString("configuration", ConfigurationJson);
            var scriptList = scripts?.ToList();
            if (scriptList != null && scriptList.Any())
                xmlWriter.WriteAttributeString("scripts", Script.Export(core, scriptList));
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Takes name, description and configuration of a project element written by ExportToXml
        /// and returns its scripts (new ones, in this project), or null.
        /// </summary>
        public IEnumerable<Script> ReadFromXml(XmlReader reader, int streamVersion)
        {
            Name = reader.GetAttribute("name") ?? Name;
            Description = reader.GetAttribute("description") ?? Description;
            ConfigurationJson = reader.GetAttribute("configuration") ?? ConfigurationJson;
            var scripts = reader.GetAttribute("scripts");
            if (string.IsNullOrEmpty(scripts)) return null;
            return Script.CreateFromExport(scripts, new Dictionary<string, string> { { "ProjectId", Id.ToString(CultureInfo.InvariantCulture) } })
                .Select(item => { item.Id = null; return item; }).ToList();
        }

        #endregion

        #region IRowDataObject

        public object Order => Name;

        public Func<Type, long, string> NameConverter { get; set; }

        private string GetIdAsString(Type objectType, long? id)
        {
            if (id == null) return null;
            return NameConverter != null ? NameConverter(objectType, id.Value) : id.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cells follow the columns of ProjectReportAnalysis.
        /// </summary>
        public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
        {
            contents.AddRow(new object[] { Name, Id, Description, ParentProjectId, NModels, NViews, NAnalyses, CreatedDate, GetIdAsString(typeof(User), CreatedByUserId),
                LastModifiedDate, GetIdAsString(typeof(User), LastModifiedByUserId), DeletedDate, GetIdAsString(typeof(User), DeletedByUserId) });
        }

        #endregion
    }
}
