/*
 * Maps a PA_UI_ELEMENT row to an entity holding a UI element's identity, project link, audit
 * fields and a JSON properties string. GetRelatedElements walks the properties breadth-first. Each
 * subElements entry with an identifierPath is resolved to another element, its elementId is
 * written back into the entry, and each newly found element is queued for the same scan. Helper
 * methods check access through the shared permission utility, copy editable fields from another
 * instance, and build a slash-separated path of the containing project folders.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Api.Entities
{
    [Table("PA_UI_ELEMENT")]
    public class DbUiElement
    {
        /// <summary>
        /// Cache of the parsed PropertiesString; once filled, it is not refreshed when
        /// PropertiesString changes.
        /// </summary>
        private JObject _properties;

        [Key]
        [Column("UIE_ID")]
        public long Id { set; get; }
        [Column("UIE_IDENTIFIER")]
        public string Identifier { set; get; }
        [Column("UIE_NAME")]
        public string Name { set; get; }
        [Column("UIE_DESCRIPTION")]
        public string Description { set; get; }
        [ForeignKey("Project")]
        [Column("UIE_PROJECT_ID")]
        public long? ProjectId { set; get; }
        [Column("UIE_CREATED_DATE")]
        public DateTime? CreatedDate { set; get; }
        [Column("UIE_CREATED_BY")]
        public int? CreatedBy { set; get; }
        [Column("UIE_LAST_MODIFIED_DATE")]
        public DateTime? LastModifiedDate { set; get; }
        [Column("UIE_LAST_MODIFIED_BY")]
        public int? LastModifiedBy { set; get; }
        [JsonIgnore]
        [Column("UIE_PROPERTIES")]
        public string PropertiesString { set; get; }
        [JsonIgnore]
        [Column("UIE_TYPE")]
        public Models.WorkspaceElementType? Type { set; get; }

        public bool ExistsInDatabase
        {
            get
            {
                // Any non-positive Id counts as not yet stored.
                return Id > 0;
            }
        }

        [JsonIgnore]
        public JObject Properties { get { return _properties ?? (_properties = string.IsNullOrEmpty(PropertiesString) ? null : JsonConvert.DeserializeObject<JObject>(PropertiesString)); } }
        [JsonIgnore]
        public virtual DbProject Project { set; get; }

        /// <summary>
        /// Returns this element first, then each element reachable through identifierPath
        /// references, each only once, in the order they are found.
        /// </summary>
        public IEnumerable<DbUiElement> GetRelatedElements(UiContext db)
        {
            List<DbUiElement> result = new List<DbUiElement>();
            result.Add(this);

            Queue<DbUiElement> toCheckForIdentifierPaths = new Queue<DbUiElement>(result);
            // Ids already in the result; this stops duplicates and endless loops when elements
            // refer to each other or to themselves.
            HashSet<long> returnedIds = new HashSet<long>();
            returnedIds.Add(Id);

            // Declared as null first so the lambda can call itself for nested "element" entries.
            Func<IDictionary<string, dynamic>, bool> processElement = null;
            processElement = new Func<IDictionary<string, dynamic>, bool>((element) =>
            {
                bool reserialize = false;
                if (element.ContainsKey("subElements") && element["subElements"] is object[])
                {
                    var subElements = (object[])element["subElements"];
                    foreach (IDictionary<string, dynamic> item in subElements)
                    {
                        if (item.ContainsKey("identifierPath"))
                        {
                            string identifierPath = item["identifierPath"];
                            var identifierPathElement = db.GetElementBehindIdentifierPath(ProjectId, identifierPath, !ProjectId.HasValue);
                            if (identifierPathElement != null)
                            {
                                // The id is written even for elements already seen, so every
                                // matching reference in the JSON gets its elementId.
                                item["elementId"] = identifierPathElement.Id;
                                reserialize = true;
                                if (!returnedIds.Contains(identifierPathElement.Id))
                                {
                                    result.Add(identifierPathElement);
                                    toCheckForIdentifierPaths.Enqueue(identifierPathElement);
                                    returnedIds.Add(identifierPathElement.Id);
                                }
                            }
                        }
                        else if (item.ContainsKey("element"))
                        {
                            var subElement = item["element"] as IDictionary<string, dynamic>;
                            if (subElement != null)
                            {
                                // Nested elements share the same result list and queue, and a
                                // change in one makes the outer element reserialize.
                                reserialize |= processElement(subElement);
                            }
                        }
                    }
                }

                return reserialize;
            });
            // MaxJsonLength is raised to int.MaxValue so large property blobs do not hit the
            // serializer's default length limit.
            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
            while (toCheckForIdentifierPaths.Any())
            {
                var element = toCheckForIdentifierPaths.Dequeue();
                // Elements without properties are not scanned but stay in the result.
                if (string.IsNullOrEmpty(element.PropertiesString)) continue;
                dynamic properties = serializer.Deserialize<dynamic>(element.PropertiesString);
                if (processElement(properties))
                {
                    // Only PropertiesString changes; the cached Properties object and the database
                    // row are not touched.
                    element.PropertiesString = serializer.Serialize(properties);
                }
            }

            return result;
        }

        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes)
        {
            var list = new List<DbUiElement> { this };
            // Puts this element in a one-item list with its ProjectId for the shared filter; any
            // survivor means access is granted.
            return Utils.GetAccessibleObjects(principal, list, new long?[] { ProjectId }, permissionTypes).Any();
        }

        /// <summary>
        /// Copies only content fields; id, project, type and audit fields keep their stored values.
        /// </summary>
        public void MergeChangesFrom(DbUiElement dbElement)
        {
            PropertiesString = dbElement.PropertiesString;
            Description = dbElement.Description;
            Identifier = dbElement.Identifier;
            Name = dbElement.Name;
        }

        public bool GetProjectPath(IPrincipal principal, out string projectPath, long? contextProjectId = null)
        {
            projectPath = "";
            var list = new List<string>();
            var projectFolder = Project;
            // Walks from the element's project up through its parents until it reaches
            // contextProjectId or the root, failing if any folder on the way lacks View access.
            while (projectFolder != null && projectFolder.Id != contextProjectId)
            {
                if (!projectFolder.IsAccessible(principal, PermissionType.View)) return false;
                list.Add(projectFolder.Name);
                projectFolder = projectFolder.ParentProject;
            }

            list.Reverse();
            // With folders Root then Sub and no context, the list [Root, Sub] gives "/Root/Sub/".
            // With context Root, the list is [Sub] and the result is "Sub/". No project and no
            // context gives "/". A non-zero context that is never reached also gets the leading
            // slash.
            projectPath = (contextProjectId == null || (contextProjectId != 0 && projectFolder == null) ? "/" : "") + string.Join("/", list) + (list.Count > 0 ? "/" : "");
            return true;
        }
    }
}
