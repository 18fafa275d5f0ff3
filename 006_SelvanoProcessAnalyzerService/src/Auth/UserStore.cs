/*
 * Adapts the application's user service to ASP.NET Core Identity's user and role store contract.
 * Each public method checks cancellation and null arguments on the calling thread, then runs the
 * blocking Utils.Core call on a task from Task.Factory.StartNew. Role names cross this boundary as
 * "projectId:roleName" strings. GetRoleByName turns the name part into a role id by loading the
 * full role list. Creating, updating and deleting all go through the same SetUser call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Identity;

using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Auth {
  public partial class UserStore : IUserRoleStore<User> {
    /// <summary>
    /// Shared by both find methods so that users come back with their project roles filled in; the
    /// value is true formatted invariantly, giving "True" under any culture.
    /// </summary>
    private static readonly Dictionary<string, string> GetUsersParameters =
      new() { { "IncludeRoles", true.ToString(CultureInfo.InvariantCulture) } };

    public void Dispose() { }

    public async Task<IdentityResult> CreateAsync(User user,
                                                  CancellationToken cancellationToken = default(CancellationToken)) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }

      // The value SetUser returns is stored as the user's integer id, so the caller's User object
      // carries the stored id once the await finishes.
      await Task.Factory.StartNew(() => user.IdAsInteger = Utils.Core.SetUser(user), cancellationToken);
      return IdentityResult.Success;
    }

    public async Task<IdentityResult> DeleteAsync(User user,
                                                  CancellationToken cancellationToken = default(CancellationToken)) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }
      // Deletion is a soft delete: the user is marked inactive and saved through SetUser, so the
      // record is kept rather than removed.
      await Task.Factory.StartNew(() => {
                                    user.IsActive = false;
                                    Utils.Core.SetUser(user);
                                  },
                                  cancellationToken);
      return IdentityResult.Success;
    }

    public async Task<User?> FindByIdAsync(string userId, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      if (string.IsNullOrEmpty(userId)) {
        throw new ArgumentNullException(nameof(userId));
      }
      // userId must parse as an Int32, or Convert throws a FormatException. FirstOrDefault returns
      // null when no user matches, so an unknown id yields null. The format error
      // surfaces when the task is awaited.
      User? user = await Task.Factory.StartNew(() =>
                                                 Utils.Core.GetUsersWithoutPermissionCheck(new List<int>
                                                                                             { Convert.ToInt32(userId), },
                                                                                           GetUsersParameters).FirstOrDefault(),
                                               cancellationToken);
      return user;
    }

    public async Task<User?> FindByNameAsync(string userName, CancellationToken cancellationToken = default) {
      cancellationToken.ThrowIfCancellationRequested();
      if (string.IsNullOrEmpty(userName)) {
        throw new ArgumentNullException(nameof(userName));
      }

      // Loads every user and matches the name exactly, using ordinal, case-sensitive string
      // equality. FirstOrDefault returns null when no name matches.
      User? user = await Task.Factory.StartNew(() => Utils.Core.GetUsersWithoutPermissionCheck(parameters: GetUsersParameters)
                                                           .FirstOrDefault(user => user.Name.Equals(userName)),
                                               cancellationToken);
      return user;
    }

    public async Task<IdentityResult> UpdateAsync(User user,
                                                  CancellationToken cancellationToken = default(CancellationToken)) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }

      // The SetUser result is ignored here, so the method reports success unless the call throws.
      await Task.Factory.StartNew(() => Utils.Core.SetUser(user), cancellationToken);
      return IdentityResult.Success;
    }

    /// <summary>
    /// roleName must look like "projectId:roleName", for example "12:Analyst", which splits into
    /// "12" and "Analyst". A name without a colon makes roles[1] throw IndexOutOfRangeException,
    /// which surfaces when the task is awaited. The token is checked only before the task starts.
    /// </summary>
    public Task AddToRoleAsync(User user, string roleName, CancellationToken cancellationToken = new()) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }

      return Task.Factory.StartNew(() => {
                                     string[] roles = roleName.Split(':');
                                     Role role = GetRoleByName(roles[1]);

                                     // Builds one "userId:projectId:roleId" triple; for user 5,
                                     // "12:Analyst" and an Analyst role id of 3 this gives
                                     // "5:12:3". Convert.ToInt64 throws FormatException if the
                                     // project part is not numeric.
                                     string relations = string.Join(",",
                                                                    new[] {
                                                                      $"{user.Id}:{Convert.ToInt64(roles[0])}:{role.Id}",
                                                                    });
                                     Dictionary<string, string> parameters = new() { { "AddRoles", relations } };
                                     Utils.Core.ModifyUserRelations(parameters);
                                   });
    }

    /// <summary>
    /// Loads every role on each call and matches the name with ordinal, case-sensitive equality.
    /// First throws InvalidOperationException when no role has that name, so an unknown role name
    /// fails the calling task.
    /// </summary>
    private Role GetRoleByName(string roleName) {
      //we need to get role id:
      List<Role> roles = Utils.Core.GetUserRoles()
                                    .ToList();

      return roles.First(role => role.Name.Equals(roleName));
    }

    public Task RemoveFromRoleAsync(User user, string roleName, CancellationToken cancellationToken = new()) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }

      return Task.Factory.StartNew(() => {
                                     string[] roles = roleName.Split(':');
                                     Role role = GetRoleByName(roles[1]);

                                     // Unlike AddToRoleAsync, the project part is inserted exactly
                                     // as given, without converting it to a number, so it is not
                                     // validated here.
                                     string relations = string.Join(",",
                                                                    new[] { $"{user.Id}:{roles[0]}:{role.Id}", });
                                     Dictionary<string, string> parameters =
                                       new() { { "RemoveRoles", relations }, };
                                     Utils.Core.ModifyUserRelations(parameters);
                                   });
    }

    public Task<IList<string>> GetRolesAsync(User user, CancellationToken cancellationToken = new()) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }

      return Task.Factory.StartNew(() => {
                                     List<Role> allRoles = Utils.Core.GetUserRoles()
                                                                .ToList();
                                     // Produces the same "projectId:roleName" strings the other
                                     // role methods accept; with project 12 and role id 3 named
                                     // Analyst, the entry is "12:Analyst". A null Roles list
                                     // yields an empty result. A role id missing from allRoles
                                     // makes First throw.
                                     IList<string> userRoles = (user.Roles ?? new List<User.ProjectRole>())
                                                                    .Select(r => $"{r.ProjectId}:{allRoles.First(role => role.Id == r.RoleId).Name}")
                                                                    .ToList();

                                     return userRoles;
                                   });
    }

    public Task<bool> IsInRoleAsync(User user, string roleName, CancellationToken cancellationToken = new()) {
      cancellationToken.ThrowIfCancellationRequested();
      if (null == user) {
        throw new ArgumentNullException(nameof(user));
      }

      return Task.Factory.StartNew(() => {
                                     string[] roles = roleName.Split(':');
                                     Role role = GetRoleByName(roles[1]);
                                     long projectId = Convert.ToInt64(roles[0]);
                                     // Both the role id and the project id must match, so holding
                                     // the same role in another project returns false. Roles is
                                     // not coalesced here, so it must be non-null.
                                     return user.Roles.Any(r => r.RoleId == role.Id && r.ProjectId == projectId);
                                   });
    }

    /// <summary>
    /// The exception is thrown as soon as the method is called, so the caller never gets a Task
    /// back.
    /// </summary>
    public Task<IList<User>> GetUsersInRoleAsync(string roleName, CancellationToken cancellationToken) =>
      throw UnsupportedOperation.Make("GetUsersInRoleAsync is not supported", "Unsupported operation.",
                                      ExceptionCodes.BACKEND_ERROR);
  }
}
