/*
 * Maps PA_UI_ELEMENT rows to workspace elements such as views, data tables, models and scripts,
 * each optionally inside a project. Properties are stored as JSON text and parsed lazily into a
 * JObject. GetProjectPath climbs the parent chain, checking read access at each level, to build a
 * slash-separated folder path.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;
using static Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Entities
{
    [Table("PA_UI_ELEMENT")]
    public class DbUiElement
    {
        [Key]
        [Column("UIE_ID")]
        public long Id { get; set; }
        [Column("UIE_IDENTIFIER")]
        public string Identifier { get; set; }
        [Column("UIE_NAME")]
        public string Name { get; set; }
        [Column("UIE_DESCRIPTION")]
        public string Description { get; set; }
        [Column("UIE_PROJECT_ID")]
        [ForeignKey(nameof(Project))]
        public long? ProjectId { get; set; }
        [Column("UIE_CREATED_DATE")]
        public DateTime? CreatedDate { get; set; }
        [Column("UIE_CREATED_BY")]
        public int? CreatedBy { get; set; }
        [Column("UIE_LAST_MODIFIED_DATE")]
        public DateTime? LastModifiedDate { get; set; }
        [Column("UIE_LAST_MODIFIED_BY")]
        public int? LastModifiedBy { get; set; }
        [JsonIgnore]
        [Column("UIE_PROPERTIES")]
        public string PropertiesString { get; set; }
        [JsonIgnore]
        [Column("UIE_TYPE")]
        public WorkspaceElementType? Type { get; set; }

        public bool ExistsInDatabase => Id > 0;

        private JObject _properties;
        /// <summary>
        /// Parsed on first read and cached, with date-like strings kept as strings because
        /// DateParseHandling is None. Null or empty text yields null and is checked again on the
        /// next read. A cached object is not refreshed when PropertiesString later changes,
        /// including through MergeChangesFrom.
        /// </summary>
        [JsonIgnore]
        public JObject Properties { get => _properties ?? (_properties = !string.IsNullOrEmpty(PropertiesString) ? JsonConvert.DeserializeObject<JObject>(PropertiesString, new JsonSerializerSettings() { DateParseHandling = DateParseHandling.None }) : null); }


        #region Virtual Properties

        [JsonIgnore]
        public virtual DbProject Project { get; set; }

        #endregion

        #region Methods
        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            return Utils.GetAccessibleObjects(principal, new List<DbUiElement> { this }, new List<long?> { this.ProjectId }, permissionTypes).Any();
        }

        /// <summary>
        /// Copies the properties text, description, identifier and name only; ProjectId, Type and
        /// audit fields stay as they are.
        /// </summary>
        public void MergeChangesFrom(DbUiElement dbElement)
        {
            this.PropertiesString = dbElement.PropertiesString;
            this.Description = dbElement.Description;
            this.Identifier = dbElement.Identifier;
            this.Name = dbElement.Name;
        }


        /// <summary>
        /// Returns false as soon as any project on the way up lacks Read access, and projectPath is
        /// then left empty. Example with Root(1) holding Sales and the element in Sales: no context
        /// gives "/Root/Sales/", and context 1 stops at Root and gives "Sales/". Context 0 walks to
        /// the top without a leading slash and gives "Root/Sales/". An element with no project and
        /// no context gives "/".
        /// </summary>
        public bool GetProjectPath(IPrincipal principal, out string projectPath, long? contextProjectId = null)
        {
            projectPath = "";
            List<string> pathNames = new List<string>();
            DbProject project = Project;
            while (project != null && project.Id != contextProjectId)
            {
                if (!project.IsAccessible(principal, new[] { PermissionType.Read })) return false;
                pathNames.Add(project.Name);
                project = project.ParentProject;
            }
            pathNames.Reverse();

            var startWithSlash = !contextProjectId.HasValue || (contextProjectId.Value != 0 && project == null);
            var prefixToName = startWithSlash ? "/" : "";
            projectPath = prefixToName + string.Join("/", pathNames) + (pathNames.Count > 0 ? "/" : "");

            return true;
        }

        #endregion
    }
}
