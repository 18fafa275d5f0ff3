/*
 * Exposes HTTP endpoints to list, read, create, update and delete users and groups, to read and
 * change their project role assignments and group memberships, to list roles, and to let the
 * signed-in user change their own password. Every action runs its work inside
 * ProcessCoreInterfaceCall, passing the request and a dictionary of parameters built from the
 * inputs, and inside that call talks to Core through GetUsers, SetUser, DeleteGroup,
 * ModifyUserRelations and GetUserRoles. Relation changes go to ModifyUserRelations as one
 * command-name key mapped to a colon-separated string. Private static helpers convert between
 * Core's User, ProjectRole, GroupUser and Role objects and the API models. The update, group
 * delete and role-assignment write actions return Forbidden unless the caller holds the global
 * AUTHORIZATIONADMIN permission.
 */
using Microsoft.AspNetCore.Mvc;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.Utils;
using static Selvano.ProcessAnalyzer.Common.CoreObject.User;
using static Selvano.ProcessAnalyzer.Common.CoreClient.Client;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    [ApiController]
    public class UserManagementController : BaseController
    {
        /// <summary>
        /// Lists users and groups. The isGroup filter is handed to Core as a query parameter, but
        /// the isActive filter is applied in memory to whatever Core returns.
        /// </summary>
        [Route("api/users")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<UserOrGroup> GetUsersAndGroups(bool? isGroup = null, bool? isActive = null) => ProcessCoreInterfaceCall(
            _ =>
            {
                // When isGroup is null the dictionary stays empty, so Core is asked for users and
                // groups alike.
                var dict = new Dictionary<string, string>();

                if (isGroup.HasValue)
                {
                    // The key is the command member's name. For example, isGroup=true sends
                    // "GroupsOnly" with the value "True", and isGroup=false sends "UsersOnly".
                    var key = isGroup.Value ? nameof(Commands.UserCommands.GroupsOnly) : nameof(Commands.UserCommands.UsersOnly);
                    dict.Add(key, bool.TrueString);
                }

                return Core.GetUsers(ids: null, parameters: dict)
                    .Where(user =>
                    {
                        // A null isActive keeps every row. Otherwise a row is kept only when
                        // user.IsActive equals isActive.Value, so isActive=false keeps only
                        // inactive entries.
                        if (isActive != null)
                        {
                            if (isActive.Value && user.IsActive || !isActive.Value && !user.IsActive) return true;
                        }
                        else
                        {
                            return true;
                        }
                        // Reached only when isActive is set and the entry's state does not match
                        // it.
                        return false;
                    })
                    .Select(CreateUserOrGroup)
                    .ToList();
            },
            Request,
            new Dictionary<string, string>() { { nameof(isGroup), isGroup.ToString()! }, { nameof(isActive), isActive.ToString()! } },
            returnProcessing: true);

        /// <summary>
        /// Looks up a single entry by id. The long id is narrowed with an int cast before the Core
        /// lookup, and null is returned when Core finds nothing.
        /// </summary>
        [Route("api/users/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public UserOrGroup? GetUserOrGroup(long id) => ProcessCoreInterfaceCall(_ =>
        {
            var user = Core.GetUsers(new int[] { (int)id }).FirstOrDefault();
            if (user != null)
            {
                return CreateUserOrGroup(user);
            }
            return null;
        },
        Request,
        id.CopyTo(nameof(id)),
        returnProcessing: true);

        /// <summary>
        /// Creates a user or group and returns the id Core assigns. The password is forwarded only
        /// when it is non-empty, and isNew makes the entity carry id 0 whatever Id the body holds.
        /// </summary>
        [Route("api/users")]
        [ProcessAnalyzerAuthorize]
        [HttpPost]
        public long CreateUserOrGroup([FromBody] UserOrGroupWithPassword userOrGroup) => ProcessCoreInterfaceCall(p =>
        {
            var dict = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(userOrGroup.Password))
            {
                dict.Add(nameof(userOrGroup.Password), userOrGroup.Password);
            }

            var user = CreateUserOrGroupEntity(userOrGroup, isNew: true);
            var id = Core.SetUser(user, dict);

            // When the lambda's argument holds a WorkerOperationId that matches a known worker,
            // the new id is appended to that worker operation's data. That lets a caller following
            // the operation read the created id.
            if (p.TryGetValue("WorkerOperationId", out string? operationId) && Workers.TryGetValue(operationId, out Common.CoreClient.Worker? worker))
            {
                worker.Operation.AppendData(new { id });
            }

            return id;
        },
        Request,
        userOrGroup.CopyTo(nameof(userOrGroup)),
        requestBody: userOrGroup,
        returnProcessing: true);

        [Route("api/users")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public IActionResult UpdateUserOrGroup([FromBody] UserOrGroupWithPassword userOrGroup) => ProcessCoreInterfaceCall(_ =>
        {
            // The permission check comes before any Core call, so a denied request changes
            // nothing.
            if (!HasGlobalPermission(User, PermissionType.AUTHORIZATIONADMIN))
            {
                return Forbidden($"You don't have permissions {PermissionType.AUTHORIZATIONADMIN} to update user or group {userOrGroup.Id} (user id: {GetUserId(User)}).");
            }
            var dict = new Dictionary<string, string>();
            // Only null is skipped here, so an empty Password is still forwarded. Creation, by
            // contrast, also skips empty passwords.
            if (userOrGroup.Password != null)
            {
                dict.Add(nameof(userOrGroup.Password), userOrGroup.Password);
            }

            // isNew is left false, so the body's Id is kept and SetUser targets the existing
            // record.
            var user = CreateUserOrGroupEntity(userOrGroup);
            Core.SetUser(user, dict);

            return this.StatusCode(StatusCodes.Status204NoContent);
        },
        Request,
        userOrGroup.CopyTo(nameof(userOrGroup)),
        requestBody: userOrGroup,
        returnProcessing: true);

        [Route("api/users/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        public IActionResult DeleteGroup(long id) => ProcessCoreInterfaceCall(_ =>
        {
            // The same global permission gate as the update action, checked before
            // Core.DeleteGroup runs.
            if (!HasGlobalPermission(User, PermissionType.AUTHORIZATIONADMIN))
            {
                return Forbidden($"You don't have permissions {PermissionType.AUTHORIZATIONADMIN} to delete group {id} (user id: {GetUserId(User)}).");
            }
            Core.DeleteGroup(id);
            return this.StatusCode(StatusCodes.Status204NoContent);
        },
        Request,
        id.CopyTo(nameof(id)),
        returnProcessing: true);

        [Route("api/users/roleassignments/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<RoleAssignment> GetRoleAssignments(long id) => ProcessCoreInterfaceCall(_ =>
        {
            // IncludeRoles asks Core to fill in the user's Roles, which the mapping below reads.
            var parameters = new Dictionary<string, string>{
                { nameof(Commands.UserCommands.IncludeRoles), bool.TrueString },
            };

            var user = Core.GetUsers([(int)id], parameters).FirstOrDefault();

            if (user != null)
            {
                // Every role becomes an assignment stamped with the requested id. An unknown id
                // yields an empty list rather than an error.
                return user.Roles.Select(role => CreateRoleAssignment(id, role)).ToList();
            }
            return new List<RoleAssignment>();
        },
        Request,
        id.CopyTo(nameof(id)),
        returnProcessing: true);

        [Route("api/users/roleassignments")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public IActionResult CreateRoleAssignment([FromBody] RoleAssignment roleAssignment) => ProcessCoreInterfaceCall(_ =>
        {
            if (!HasGlobalPermission(User, PermissionType.AUTHORIZATIONADMIN))
            {
                return Forbidden($"You don't have permissions {PermissionType.AUTHORIZATIONADMIN} to create a role assignment {roleAssignment.Id} (user id: {GetUserId(User)}).");
            }
            var dict = new Dictionary<string, string>();
            // The value has the form "member:project:role", with a missing ProjectId sent as 0.
            // For example, Id 5 with no project and RoleId 3 gives "5:0:3". CreateRoleAssignment's
            // helper turns a project id of 0 back into an unset ProjectId, so the two match up.
            dict.Add(nameof(Commands.UserCommands.AddRoles), $"{roleAssignment.Id}:{roleAssignment.ProjectId ?? 0}:{roleAssignment.RoleId}");
            Core.ModifyUserRelations(dict);
            return this.StatusCode(StatusCodes.Status204NoContent);
        },
        Request,
        roleAssignment.CopyTo(nameof(roleAssignment)),
        returnProcessing: true);

        [Route("api/users/roleassignments")]
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        public IActionResult DeleteRoleAssignment([FromBody] RoleAssignment roleAssignment) => ProcessCoreInterfaceCall(_ =>
        {
            if (!HasGlobalPermission(User, PermissionType.AUTHORIZATIONADMIN))
            {
                return Forbidden($"You don't have permissions {PermissionType.AUTHORIZATIONADMIN} to delete a role assignment {roleAssignment.Id} (user id: {GetUserId(User)}).");
            }
            var dict = new Dictionary<string, string>();
            // Uses the same "member:project:role" string as creation, but under the RemoveRoles
            // key.
            dict.Add(nameof(Commands.UserCommands.RemoveRoles), $"{roleAssignment.Id}:{roleAssignment.ProjectId ?? 0}:{roleAssignment.RoleId}");
            Core.ModifyUserRelations(dict);
            return this.StatusCode(StatusCodes.Status204NoContent);
        },
        Request,
        roleAssignment.CopyTo(nameof(roleAssignment)),
        returnProcessing: true);

        /// <summary>
        /// Returns the memberships seen from both sides: groups this id belongs to, and members
        /// this id holds when it is a group.
        /// </summary>
        [Route("api/users/memberships/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<Membership> GetMemberships(long id) => ProcessCoreInterfaceCall(_ =>
        {
            var user = Core.GetUsers(new int[] { (int)id }).FirstOrDefault();
            if (user == null)
            {
                return new List<Membership>();
            }
            // For each GroupMembers entry, a GroupUser is built with this id as its UserId, so the
            // resulting Membership has the member's UserId as MemberId and this id as GroupId.
            var membersOf = user.GroupMembers.Select(membership => CreateMembership(membership.UserId, new GroupUser((int)id, membership.RoleId)));
            // For each InUserGroups entry, this id is the member and the entry's UserId becomes
            // GroupId.
            var inGroups = user.InUserGroups.Select(membership =>
             {
                 return CreateMembership(id, membership);
             });
            // Entries for groups containing this id come first, followed by this group's members.
            return inGroups.Concat(membersOf).ToList();
        },
        Request,
        id.CopyTo(nameof(id)),
        returnProcessing: true);

        [Route("api/users/memberships")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public IActionResult CreateMembership([FromBody] Membership membership)
        {
            // The lambda returns nothing and returnProcessing is not passed. The action answers
            // NoContent once ProcessCoreInterfaceCall returns, whatever the lambda did.
            ProcessCoreInterfaceCall(_ =>
            {
                // The TryParse result is ignored. An unrecognised RoleName leaves role at the
                // enum's default, which is 0, so member 7 joining group 12 with a bad name sends
                // "7:12:0".
                Enum.TryParse<Common.CoreObject.User.GroupRole>(membership.RoleName, out var role);
                var dict = new Dictionary<string, string>
                {
                    { nameof(Commands.UserCommands.AddGroups), $"{membership.MemberId}:{membership.GroupId}:{(int)role}" }
                };
                Core.ModifyUserRelations(dict);
            },
            Request,
            membership.CopyTo(nameof(membership)));
            return NoContent();
        }

        [Route("api/users/memberships")]
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        public IActionResult DeleteMembership([FromBody] Membership membership)
        {
            ProcessCoreInterfaceCall(_ =>
            {
                // Same parsing as creation, including the fallback to 0 on an unrecognised
                // RoleName, but the string is sent under RemoveGroups.
                Enum.TryParse<Common.CoreObject.User.GroupRole>(membership.RoleName, out var role);
                var dict = new Dictionary<string, string>
                {
                    { nameof(Commands.UserCommands.RemoveGroups), $"{membership.MemberId}:{membership.GroupId}:{(int)role}" }
                };
                Core.ModifyUserRelations(dict);
            },
            Request,
            membership.CopyTo(nameof(membership)));
            return NoContent();
        }

        [Route("api/users/roles")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IList<UserGroupRole> GetRoles() => ProcessCoreInterfaceCall(_ =>
        {
            // Every role Core reports is mapped to the API model, with no filtering.
            var roles = Core.GetUserRoles();
            return roles.Select(CreateRole).ToList();
        },
        Request,
        new Dictionary<string, string>(),
        returnProcessing: true);

        [Route("api/users/password")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public IActionResult ChangePassword([FromBody] PasswordChange passwords) => ProcessCoreInterfaceCall(p =>
        {
            // The target is the session's current user. The body carries no user id, so callers
            // can only change their own password.
            var user = Core.SessionManager.CurrentUser;
            // All four conditions must hold: a body is present, the new password is non-empty, the
            // user already has a stored password, and the current password authenticates. Because
            // && short-circuits, authentication is attempted only after the cheaper checks pass,
            // and any failure gives a bare Forbidden.
            if (passwords != null &&
                !string.IsNullOrEmpty(passwords.newPassword) &&
                Core.UserHasPassword(user.UserName) &&
                Core.TryAuthenticateWithinExistingSession(user.UserName, passwords.currentPassword))
            {
                // The key name comes from TeamsCommands.Password, and the user object is passed
                // back to SetUser as it is.
                var dict = new Dictionary<string, string>
                    {
                        { nameof(TeamsCommands.Password), passwords.newPassword },
                    };
                Core.SetUser(user, dict);
                return this.StatusCode(StatusCodes.Status204NoContent);
            }
            return Forbidden();
        },
        Request,
        new Dictionary<string, string>(),
        returnProcessing: true);

        /// <summary>
        /// Builds a Core User from the API model. The IsGroup bool becomes 1 or 0, isDomainUser is
        /// always null, and both dates are wrapped as nullable values. isNew=true forces id 0.
        /// </summary>
        private static Common.CoreObject.User CreateUserOrGroupEntity(Models.UserOrGroup user, bool isNew = false)
        {
            var id = isNew ? 0 : user.Id;
            var loginName = user.LoginName;
            var fullName = user.FullName;
            var email = user.Email;
            var description = user.Description;
            var isGroup = user.IsGroup ? 1 : 0;
            var isActive = user.IsActive;
            var defaultDashboard = user.DefaultDashboard;
            var createdBy = user.CreatedBy;
            var lastModifiedBy = user.LastModifiedBy;
            var createdDate = new DateTime?(user.CreatedDate);
            var lastModifiedDate = new DateTime?(user.LastModifiedDate);

            var entity = new Common.CoreObject.User(
                id: id,
                userName: loginName,
                fullName: fullName,
                eMail: email,
                description: description,
                isGroup: isGroup,
                isDomainUser: null,
                defaultDashboard: defaultDashboard,
                createdByUserId: createdBy,
                lastModifiedByUserId: lastModifiedBy,
                createdDate: createdDate,
                lastModifiedDate: lastModifiedDate)
            {
                IsActive = isActive,
            };
            return entity;
        }

        /// <summary>
        /// The reverse mapping. Null CreatedDate or LastModifiedDate values become DateTime's
        /// default through GetValueOrDefault, because the model's date fields are not nullable.
        /// </summary>
        private static Models.UserOrGroup CreateUserOrGroup(Common.CoreObject.User user)
        {
            return new Models.UserOrGroup
            {
                Id = user.IdAsInteger,
                IsGroup = user.IsGroup,
                LoginName = user.UserName,
                FullName = user.FullName,
                Email = user.EMail,
                IsActive = user.IsActive,
                Description = user.Description,
                DefaultDashboard = user.DefaultDashboard,
                CreatedBy = user.CreatedByUserId,
                CreatedDate = user.CreatedDate.GetValueOrDefault(),
                LastModifiedBy = user.LastModifiedByUserId,
                LastModifiedDate = user.LastModifiedDate.GetValueOrDefault()
            };
        }

        /// <summary>
        /// A ProjectId of 0 is left unset on the model, matching the "?? 0" used when assignments
        /// are written.
        /// </summary>
        private static RoleAssignment CreateRoleAssignment(long id, ProjectRole role)
        {
            var roleAssignment = new RoleAssignment
            {
                Id = id,
                RoleId = role.RoleId,
            };

            // Any non-zero project id is copied. For example, ProjectId 9 yields an assignment
            // with ProjectId 9, while 0 leaves it null.
            if (role.ProjectId != 0)
            {
                roleAssignment.ProjectId = role.ProjectId;
            }

            return roleAssignment;
        }

        /// <summary>
        /// The stored RoleId is cast to GroupRole and sent as its name. Enum.ToString gives the
        /// plain number for values with no defined name, and CreateMembership parses the name back
        /// into the number.
        /// </summary>
        private static Membership CreateMembership(long id, GroupUser membership)
        {
            var datamodel = new Membership()
            {
                MemberId = id,
                GroupId = membership.UserId,
                RoleName = ((GroupRole)membership.RoleId).ToString(),
            };

            return datamodel;
        }

        /// <summary>
        /// Copies the id, the name and the global and project flags of each role.
        /// </summary>
        private static UserGroupRole CreateRole(Role role)
        {
            return new UserGroupRole
            {
                Id = role.Id,
                Name = role.Name,
                IsGlobal = role.IsGlobalRole,
                IsProject = role.IsProjectRole
            };
        }
    }
}
