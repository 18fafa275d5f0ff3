using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// A user or a user group (PA_USER); group membership is kept both ways, as GroupMembers of a
    /// group and as InUserGroups of a member.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class User
    {
        /// <summary>
        /// The role of a member inside a group (USG_ROLE_ID, 0 when not set).
        /// </summary>
        public enum GroupRole
        {
            Member = 0,
            Administrator = 1
        }

        /// <summary>
        /// Kind bits of USR_FLAGS.
        /// </summary>
        [Flags]
        public enum Type
        {
            User = 0x00,
            Group = 0x01
        }

        /// <summary>
        /// USR_FLAGS bit of an account that may not log on.
        /// </summary>
        public const int FLAG_INACTIVE = 0x02;

        /// <summary>
        /// Which columns a database row holds.
        /// </summary>
        public enum ReadMode
        {
            Public,
            Full
        }

        /// <summary>
        /// One membership: the member (or group) id and the group role.
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/ns/")]
        public class GroupUser
        {
            [DataMember] public int UserId { get; set; }
            [DataMember] public int RoleId { get; set; }

            public GroupUser(int userId, int roleId)
            {
                UserId = userId;
                RoleId = roleId;
            }
        }

        [CollectionDataContract(Namespace = "http://www.vendor.example/ns/")]
        public class GroupUserCollection : List<GroupUser>
        {
            /// <summary>
            /// A user is listed once: adding a listed user again throws.
            /// </summary>
            public void Add(int userId, int roleId)
            {
                if (this.Any(item => item.UserId == userId))
                    throw new ArgumentException($"User {userId} is already in the collection.");
                Add(new GroupUser(userId, roleId));
            }

            public IEnumerable<int> GetAllUsers() => this.Select(item => item.UserId);

            public IEnumerable<int> GetUsersWithRole(GroupRole role) => this.Where(item => item.RoleId == (int)role).Select(item => item.UserId);
        }

        /// <summary>
        /// A role granted in a project; project id 0 is a global role.
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/ns/")]
        public class ProjectRole
        {
            [DataMember] public int Id { get; set; }
            [DataMember] public long ProjectId { get; set; }
            [DataMember] public int RoleId { get; set; }

            public ProjectRole(int id, long projectId, int roleId)
            {
                Id = id;
                ProjectId = projectId;
                RoleId = roleId;
            }

            /// <summary>
            /// From a role assignment of the REST service (id, projectId, roleId).
            /// </summary>
            public static ProjectRole CreateFromJson(JToken json)
            {
                return new ProjectRole((int?)(json["id"] ?? json["Id"]) ?? 0, (long?)(json["projectId"] ?? json["ProjectId"]) ?? 0, (int?)(json["roleId"] ?? json["RoleId"]) ?? 0);
            }
        }

        [DataMember] public long Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string FullName { get; set; }
        [DataMember] public string EMail { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int Flags { get; set; }
        [DataMember] public string LogOnMessage { get; set; }
        [DataMember] public string InactiveAccountMessage { get; set; }
        [DataMember] public string DefaultDashboard { get; set; }
        [DataMember] public bool? IsDomainUser { get; set; }
        [DataMember] public int CreatedByUserId { get; set; }
        [DataMember] public int LastModifiedByUserId { get; set; }
        [DataMember] public DateTime? CreatedDate { get; set; }
        [DataMember] public DateTime? LastModifiedDate { get; set; }
        [DataMember] public GroupUserCollection GroupMembers { get; set; } = new GroupUserCollection();
        [DataMember] public GroupUserCollection InUserGroups { get; set; } = new GroupUserCollection();
        [DataMember] public List<ProjectRole> Roles { get; set; }
        /// <summary>
        /// Tokens that let a user join this group, keyed by the group role they give.
        /// </summary>
        [DataMember] public Dictionary<int, string> JoinTokens { get; set; }
        /// <summary>
        /// Tokens a user hands in to join groups.
        /// </summary>
        [DataMember] public string[] JoinToGroupTokens { get; set; }

        public int IdAsInteger => (int)Id;
        public string UserName => Name;
        public string DisplayName => string.IsNullOrEmpty(FullName) ? Name : FullName;
        public bool IsGroup => (Flags & (int)Type.Group) == (int)Type.Group;

        public bool IsActive
        {
            get => (Flags & FLAG_INACTIVE) == 0;
            set => Flags = value ? Flags & ~FLAG_INACTIVE : Flags | FLAG_INACTIVE;
        }

        /// <summary>
        /// USR_JOIN_TOKENS: "role:token" pairs separated by semicolons.
        /// </summary>
        public string JoinTokensString
        {
            get => JoinTokens == null || JoinTokens.Count == 0 ? null : string.Join(";", JoinTokens.Select(item => item.Key.ToString(CultureInfo.InvariantCulture) + ":" + item.Value));
            set => JoinTokens = string.IsNullOrEmpty(value) ? null : value.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Split(':', 2)).Where(item => item.Length == 2)
                .ToDictionary(item => int.Parse(item[0], CultureInfo.InvariantCulture), item => item[1]);
        }

        public User(long id, string userName, string fullName, string eMail, string description, int isGroup = 0, bool? isDomainUser = null,
            string defaultDashboard = null, int createdByUserId = 0, int lastModifiedByUserId = 0, DateTime? createdDate = null, DateTime? lastModifiedDate = null)
        {
            Id = id;
            Name = userName;
            FullName = fullName;
            EMail = eMail;
            Description = description;
            Flags = isGroup != 0 ? (int)Type.Group : 0;
            IsDomainUser = isDomainUser;
            DefaultDashboard = defaultDashboard;
            CreatedByUserId = createdByUserId;
            LastModifiedByUserId = lastModifiedByUserId;
            CreatedDate = createdDate;
            LastModifiedDate = lastModifiedDate;
        }

        /// <summary>
        /// Reads one user row (id, logon name, full name, e-mail, description, flags, logon message,
        /// inactive account message, join tokens); null when no row is left. The public mode reads
        /// only id, name and flags.
        /// </summary>
        public static User CreateFromDatabase(SqlDataStackReader reader, ReadMode mode, bool readNext)
        {
            if (readNext && !reader.Read()) return null;
            var user = new User(reader.GetInt32(), reader.GetStringDef(""), null, null, null);
            if (mode == ReadMode.Public)
            {
                user.Flags = reader.GetInt32Def(0);
                return user;
            }
            user.FullName = reader.GetNullableString();
            user.EMail = reader.GetNullableString();
            user.Description = reader.GetNullableString();
            user.Flags = reader.GetInt32Def(0);
            user.LogOnMessage = reader.GetNullableString();
            user.InactiveAccountMessage = reader.GetNullableString();
            user.JoinTokensString = reader.GetNullableString();
            return user;
        }

        /// <summary>
        /// Reads a role row (user id already read, then role assignment id, project id, role id).
        /// </summary>
        public void AddProjectRoleFromDatabase(SqlDataStackReader reader)
        {
            Roles ??= new List<ProjectRole>();
            Roles.Add(new ProjectRole(reader.GetInt32(), reader.GetInt64Def(0), reader.GetInt32()));
        }

        public static User CreateFromServiceObject(Service.Client.ServiceReference.User user)
        {
            if (user == null) return null;
            var result = new User(user.Id, user.Name, user.FullName, user.EMail, user.Description)
            {
                Flags = user.IntFlags,
                LogOnMessage = user.LogOnMessage,
                InactiveAccountMessage = user.InactiveAccountMessage,
                JoinTokens = user.JoinTokens,
                JoinToGroupTokens = user.JoinToGroupTokens,
                Roles = user.Roles?.Select(item => new ProjectRole(item.Id, item.ProjectId, item.RoleId)).ToList()
            };
            user.GroupMembers?.ForEach(item => result.GroupMembers.Add(item.UserId, item.RoleId));
            user.InUserGroups?.ForEach(item => result.InUserGroups.Add(item.UserId, item.RoleId));
            return result;
        }

        /// <summary>
        /// The user as the REST service takes it (api/users): the fields that CreateFromJson reads.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["id"] = Id, ["loginName"] = Name, ["fullName"] = FullName, ["email"] = EMail, ["description"] = Description,
            ["isGroup"] = IsGroup, ["isActive"] = IsActive, ["defaultDashboard"] = DefaultDashboard
        };

        /// <summary>
        /// From a user of the REST service: id, loginName, fullName, email, description, isGroup, isActive.
        /// </summary>
        public static User CreateFromJson(JToken json)
        {
            return new User((long?)(json["id"] ?? json["Id"]) ?? 0, (string)(json["loginName"] ?? json["LoginName"]), (string)(json["fullName"] ?? json["FullName"]),
                (string)(json["email"] ?? json["Email"]), (string)(json["description"] ?? json["Description"]),
                ((bool?)(json["isGroup"] ?? json["IsGroup"]) ?? false) ? 1 : 0, null, (string)(json["defaultDashboard"] ?? json["DefaultDashboard"]))
            {
                IsActive = (bool?)(json["isActive"] ?? json["IsActive"]) ?? true
            };
        }

        /// <summary>
        /// Writes the user with its roles in the project as role names:
        /// &lt;user id="" name="" fullName="" flags=""&gt;&lt;role name=""/&gt;...&lt;/user&gt;
        /// </summary>
        public void ExportToXml(XmlWriter xmlWriter, IDictionary<long, Role> roles, long projectId)
        {
            xmlWriter.WriteStartElement("user");
            xmlWriter.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("name", Name ?? "");
            xmlWriter.WriteAttributeString("fullName", FullName ?? "");
            xmlWriter.WriteAttributeString("flags", Flags.ToString(CultureInfo.InvariantCulture));
            foreach (var role in Roles?.Where(item => item.ProjectId == projectId) ?? Enumerable.Empty<ProjectRole>())
            {
                if (!roles.TryGetValue(role.RoleId, out var roleObject)) continue;
                xmlWriter.WriteStartElement("role");
                xmlWriter.WriteAttributeString("name", roleObject.Name);
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Reads a user element written by ExportToXml; roles are found by name, unknown names are skipped.
        /// </summary>
        public static User CreateFromXml(XmlReader reader, long projectId, IDictionary<string, long> rolesWithNames)
        {
            var user = new User(long.Parse(reader.GetAttribute("id") ?? "0", CultureInfo.InvariantCulture), reader.GetAttribute("name"), reader.GetAttribute("fullName"), null, null)
            {
                Flags = int.Parse(reader.GetAttribute("flags") ?? "0", CultureInfo.InvariantCulture),
                Roles = new List<ProjectRole>()
            };
            if (!reader.IsEmptyElement)
            {
                using var subtree = reader.ReadSubtree();
                while (subtree.Read())
                {
                    if (subtree.NodeType == XmlNodeType.Element && subtree.Name == "role"
                        && rolesWithNames.TryGetValue(subtree.GetAttribute("name") ?? "", out var roleId))
                        user.Roles.Add(new ProjectRole(0, projectId, (int)roleId));
                }
            }
            return user;
        }
    }
}
