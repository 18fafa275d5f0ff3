/*
 * Provides authorized endpoints for users, groups, role assignments and group memberships. Nested
 * DTO classes are translated to and from core User objects through Utils.Core. Reads go through
 * GetUsers or GetUserRoles and map each result through private helpers. Creating or updating a
 * user goes through SetUser. Role and membership changes go through ModifyUserRelations as
 * colon-separated strings under the AddRoles, RemoveRoles, AddGroups or RemoveGroups keys. Options
 * and passwords travel to the core in string dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Api.Auth;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    /// <summary>
    /// Manage users and groups
    /// </summary>
    public class UserManagementController : BaseController
    {
        [Route("api/users")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<UserOrGroup> GetUsersAndGroups(bool? isGroup = null, bool? isActive = null)
        {
            var usageParameters = new Dictionary<string, string>();

            // When isGroup is true the key is GroupsOnly, and when false it is UsersOnly, each
            // with the value "True". A null isGroup adds nothing.
            if (isGroup.HasValue)
            {
                string key = isGroup.Value ? "GroupsOnly" : "UsersOnly";
                usageParameters.Add(key, true.ToString());
            }

            return Utils.Core
                .GetUsers(null, usageParameters)
                .Where(user =>
                    {
                        // The active filter runs in memory after the core returns. Null keeps
                        // every entry, true keeps only active ones and false keeps only inactive
                        // ones.
                        if (isActive.HasValue)
                        {
                            if (isActive.Value && user.IsActive || !isActive.Value && !user.IsActive)
                            {
                                return true;
                            }

                            return false;
                        }

                        return true;
                    })
                .Select(CreateUserOrGroup)
                .ToList();
        }

        [Route("api/users/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public UserOrGroup GetUserOrGroup(long id)
        {
            // The id is narrowed to int, and in the default unchecked context a value above
            // int.MaxValue wraps. The result is null when no user matches.
            User user = Utils.Core.GetUsers(new[] {(int) id}, null).FirstOrDefault();

            if (user != null)
            {
                return CreateUserOrGroup(user);
            }

            return null;
        }

        [Route("api/users")]
        [ProcessAnalyzerAuthorize]
        [HttpPost]
        public long CreateUserOrGroup(UserOrGroup userOrGroup)
        {
            var usageParameters = new Dictionary<string, string>();

            // A null or empty Password adds no entry, so only a non-empty password reaches the
            // core.
            if (!string.IsNullOrEmpty(userOrGroup.Password))
            {
                usageParameters.Add("Password", userOrGroup.Password);
            }

            // Because isNew is true, the entity id is forced to 0 whatever Id the body carries,
            // and the id SetUser returns becomes the response.
            var user = CreateUserOrGroupEntity(userOrGroup, true);

            return Utils.Core.SetUser(user, usageParameters);
        }

        [Route("api/users")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public void UpdateUserOrGroup(UserOrGroup userOrGroup)
        {
            var usageParameters = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(userOrGroup.Password))
            {
                usageParameters.Add("Password", userOrGroup.Password);
            }

            // Updates keep the client's Id, so it must name an existing user or group.
            var user = CreateUserOrGroupEntity(userOrGroup);

            Utils.Core.SetUser(user, usageParameters);
        }

        [Route("api/users/roleassignments/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<RoleAssignment> GetRoleAssignments(long id)
        {
            // Unlike the other lookups, this one passes IncludeRoles=True before reading
            // user.Roles. An unknown id yields an empty list rather than null.
            var usageParameters = new Dictionary<string, string>()
            {
                {"IncludeRoles", true.ToString()}
            };

            User user = Utils.Core.GetUsers(new[] {(int) id}, usageParameters).FirstOrDefault();

            if (user != null)
            {
                return user.Roles.Select(role => CreateRoleAssignment(id, role)).ToList();
            }
            else
            {
                return new List<RoleAssignment>();
            }
        }

        [Route("api/users/roleassignments")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public void CreateRoleAssignment(RoleAssignment roleAssignment)
        {
            // A null ProjectId becomes 0. For example, Id 4, no project and RoleId 2 give "4:0:2",
            // and CreateRoleAssignment maps a project id of 0 back to null.
            var usageParameters = new Dictionary<string, string>()
            {
                {"AddRoles", $"{roleAssignment.Id}:{roleAssignment.ProjectId.GetValueOrDefault()}:{roleAssignment.RoleId}"}
            };

            Utils.Core.ModifyUserRelations(usageParameters);
        }

        [Route("api/users/roleassignments")]
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        public void DeleteRoleAssignment(RoleAssignment roleAssignment)
        {
            var usageParameters = new Dictionary<string, string>()
            {
                {"RemoveRoles", $"{roleAssignment.Id}:{roleAssignment.ProjectId.GetValueOrDefault()}:{roleAssignment.RoleId}"}
            };

            Utils.Core.ModifyUserRelations(usageParameters);
        }

        [Route("api/users/memberships/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<Membership> GetMemberships(long id)
        {
            User user = Utils.Core.GetUsers(new[] {(int) id}, null).FirstOrDefault();

            if (user != null)
            {
                return user.InUserGroups.Select(membership => CreateMembership(id, membership)).ToList();
            }
            else
            {
                return new List<Membership>();
            }
        }

        [Route("api/users/memberships")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public void CreateMembership(Membership membership)
        {
            User.GroupRole role;
            // The TryParse result is ignored, so an unknown or null RoleName leaves role at its
            // default of 0. Member 5 in group 9 then gives "5:9:0". Parsing is case-sensitive.
            Enum.TryParse(membership.RoleName, out role);

            var usageParameters = new Dictionary<string, string>()
            {
                {"AddGroups", $"{membership.MemberId}:{membership.GroupId}:{(int)role}"}
            };

            Utils.Core.ModifyUserRelations(usageParameters);
        }

        [Route("api/users/memberships")]
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        public void DeleteMembership(Membership membership)
        {
            User.GroupRole role;
            // Uses the same parsing as CreateMembership, so the role number sent for removal comes
            // from RoleName in the same way.
            Enum.TryParse(membership.RoleName, out role);

            var usageParameters = new Dictionary<string, string>()
            {
                {"RemoveGroups", $"{membership.MemberId}:{membership.GroupId}:{(int)role}"}
            };

            Utils.Core.ModifyUserRelations(usageParameters);
        }

        [Route("api/users/roles")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<Role> GetRoles()
        {
            return Utils.Core
                .GetUserRoles(null)
                .Select(CreateRole)
                .ToList();
        }

        /// <summary>
        /// IsGroup becomes 1 or 0. The login name goes to the userNameAndPassword argument, and the
        /// password travels separately in the usage parameters.
        /// </summary>
        private static User CreateUserOrGroupEntity(UserOrGroup user, bool isNew = false)
        {
            return new User(
                userNameAndPassword: user.LoginName,
                name: user.FullName,
                eMail: user.Email,
                description: user.Description,
                isGroup: user.IsGroup ? 1 : 0,
                id: isNew ? 0 : user.Id)
            {
                IsActive = user.IsActive
            };
        }

        /// <summary>
        /// Password is never filled here, so reads never return it.
        /// </summary>
        private static UserOrGroup CreateUserOrGroup(User user)
        {
            return new UserOrGroup
            {
                Id = user.IdAsInteger,
                IsGroup = user.IsGroup,
                LoginName = user.UserName,
                FullName = user.FullName,
                Email = user.EMail,
                IsActive = user.IsActive,
                Description = user.Description
            };
        }

        private static RoleAssignment CreateRoleAssignment(long id, User.ProjectRole role)
        {
            var retval = new RoleAssignment
            {
                Id = id,
                RoleId = role.RoleId
            };

            // A project id of 0 means no project, so ProjectId stays null in the response.
            if (role.ProjectId != 0)
            {
                retval.ProjectId = role.ProjectId;
            }

            return retval;
        }

        /// <summary>
        /// GroupId comes from the membership's UserId. The numeric RoleId is turned into a
        /// GroupRole name, and a number with no named member prints as digits.
        /// </summary>
        private static Membership CreateMembership(long id, User.GroupUser membership)
        {
            return new Membership
            {
                MemberId = id,
                GroupId = membership.UserId,
                RoleName = ((User.GroupRole) membership.RoleId).ToString()
            };
        }

        private static Role CreateRole(Common.CoreObject.Role role)
        {
            return new Role
            {
                Id = role.Id,
                Name = role.Name,
                IsGlobal = role.IsGlobalRole,
                IsProject = role.IsProjectRole
            };
        }

        /// <summary>
        /// A single DTO is used for both users and groups, with IsGroup telling them apart.
        /// Password is only read on create and update.
        /// </summary>
        public class UserOrGroup
        {
            public long Id;
            public bool IsGroup;
            public string LoginName;
            public string FullName;
            public string Email;
            public string Password;
            public bool IsActive;
            public string Description;
        }

        /// <summary>
        /// Id is the user or group id, and a null ProjectId stands for a role with no project.
        /// </summary>
        public class RoleAssignment
        {
            public long Id;
            public long? ProjectId;
            public long RoleId;
        }

        /// <summary>
        /// RoleName must match a GroupRole member name to send a role other than 0.
        /// </summary>
        public class Membership
        {
            public long GroupId;
            public long MemberId;
            public string RoleName;
        }

        /// <summary>
        /// Mirrors a core role, with IsGlobal and IsProject copied from IsGlobalRole and
        /// IsProjectRole.
        /// </summary>
        public class Role
        {
            public long Id;
            public string Name;
            public bool IsGlobal;
            public bool IsProject;
        }
    }
}
