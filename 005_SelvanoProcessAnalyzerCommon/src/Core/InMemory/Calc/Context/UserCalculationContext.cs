/*
 * Registers with the shared function library the properties and the one function that calculation
 * expressions can use on a user context, each reading from the User object stored as the context
 * root. Simple properties return a single field of that User. The group, member and role
 * properties resolve stored ids through the core into user or project objects and return object
 * arrays. Both permission queries check BrowsePermissions first when the user asked about is not
 * the session's current user. RegisterToFunctionLibrary has to run before expressions use these
 * names, and Self and Root throw on a context or root of another type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils;


namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
  public class UserCalculationContext : BaseContext
  {
    public static void RegisterToFunctionLibrary()
    {
      FunctionLibrary.Instance.RegisterProperties(new[]
      {
        new BuiltInProperty(typeof(UserCalculationContext), "Id", c => Root(Self(c)).IdAsInteger),
        new BuiltInProperty(typeof(UserCalculationContext), "Name", c => Root(Self(c)).DisplayName),
        new BuiltInProperty(typeof(UserCalculationContext), "FullName", c => Root(Self(c)).FullName),
        new BuiltInProperty(typeof(UserCalculationContext), "EMail", c => Root(Self(c)).EMail),
        new BuiltInProperty(typeof(UserCalculationContext), "Description", c => Root(Self(c)).Description),
        new BuiltInProperty(typeof(UserCalculationContext), "IsGroup", c => Root(Self(c)).IsGroup),
        new BuiltInProperty(typeof(UserCalculationContext), "IsActive", c => Root(Self(c)).IsActive),
        new BuiltInProperty(typeof(UserCalculationContext), "LogOnMessage", c => Root(Self(c)).LogOnMessage),
        new BuiltInProperty(typeof(UserCalculationContext), "Groups", c =>
        {
          // Groups and GroupNames resolve the same ids the same way and differ only in returning
          // user objects versus boxed display names.
          var ctx = Self(c);
          // The ids come from the user's InUserGroups collection, and Core.GetUsers turns them
          // into user objects.
          var groupIds = Root(ctx).InUserGroups.GetAllUsers();
          var groups = ctx.Core.GetUsers(groupIds);
          return groups.Cast<object>().ToArray();
        }),
        new BuiltInProperty(typeof(UserCalculationContext), "GroupNames", c =>
        {
          var ctx = Self(c);
          var groupIds = Root(ctx).InUserGroups.GetAllUsers();
          var groups = ctx.Core.GetUsers(groupIds);
          return groups.Select(item => item.DisplayName).Cast<object>().ToArray();
        }),
        new BuiltInProperty(typeof(UserCalculationContext), "GroupMembers", c =>
        {
          var ctx = Self(c);
          // Same lookup as Groups, but the ids come from GroupMembers instead of InUserGroups.
          var memberIds = Root(ctx).GroupMembers.GetAllUsers();
          var members = ctx.Core.GetUsers(memberIds);
          return members.Cast<object>().ToArray();
        }),
        new BuiltInProperty(typeof(UserCalculationContext), "GroupMemberNames", c =>
        {
          var ctx = Self(c);
          var memberIds = Root(ctx).GroupMembers.GetAllUsers();
          var members = ctx.Core.GetUsers(memberIds);
          return members.Select(item => item.DisplayName).Cast<object>().ToArray();
        }),
        new BuiltInProperty(typeof(UserCalculationContext), "Roles", c =>
        {
          var context = Self(c);
          var currentUser = Root(context);
          // Project cache local to one evaluation: roles in projects 5, 5 and 0 call GetProjects
          // once for project 5, and the third pair gets a null project.
          var projects = new Dictionary<long, Project>();
          // Role lookup by Id; ToDictionary throws on a duplicate role id, and roles[item.RoleId]
          // throws if a user role names an id that is not in it.
          var roles = context.Core.GetUserRoles().ToDictionary(x => x.Id, x => x);
          // When the user's Roles is null the property yields null, not an empty array; each
          // element is a two-item array of project and role name.
          return currentUser.Roles?.Select(item =>
          {
            Project p = null;
            if (item.ProjectId != 0 && !projects.TryGetValue(item.ProjectId, out p))
              projects[(p = context.Core.GetProjects(new Int64[] {item.ProjectId}).First()).Id] = p;
            return new object[] {p, roles[item.RoleId].Name};
          }).ToArray();
        }),
        new BuiltInProperty(typeof(UserCalculationContext), "GlobalPermissions", c =>
        {
          // if the requested permissions are from a different user, test that the current user is allowed to browse permissions
          var ctx = Self(c);
          var origUser = Root(ctx);
          // Ids are compared as integers, so reading one's own permissions skips the
          // BrowsePermissions check.
          if (ctx.Core.SessionManager.CurrentUserId != origUser.IdAsInteger)
            ctx.CheckUserPermissions(new Selvano.Utils.PermissionType[] { PermissionType.BrowsePermissions });
          // Passes project id 0, where EffectivePermissionsFor passes the Id of the given project;
          // each permission is returned as its string form.
          var permissions = ctx.Core.GetPermissionsForUser(origUser.IdAsInteger, 0L);
          return permissions.Select(p => p.ToString()).ToArray();
        })
      });
      FunctionLibrary.Instance.RegisterFunctions(new[]
      {
        new BuiltInFunction(typeof(UserCalculationContext), "EffectivePermissionsFor", new[] { new FunctionDefinition.ParameterDefinition("entityObject", true) }, (c, args) =>
        {
          var ctx = Self(c);
          var origUser = Root(ctx);
          // Any argument that does not evaluate to a Project, including null, ends in the
          // CalculationException below.
          var project = ctx.EvaluateChildExpression(args.Parameters[0]) as Project;
          if (project == null)
            throw new CalculationException("EffectivePermissionsFor() requires it's parameter to be a Project entity");
          // if the requested permissions are from a different user, test that the current user is allowed to browse permissions
          if (ctx.Core.SessionManager.CurrentUserId != origUser.IdAsInteger)
            ctx.CheckUserPermissions(new Selvano.Utils.PermissionType[] { PermissionType.BrowsePermissions });
          var permissions = ctx.Core.GetPermissionsForUser(origUser.IdAsInteger, project.Id);
          return permissions.Select(p => p.ToString()).ToArray();
        })
      });
    }

    /// <summary>
    /// Casts the engine's context to this type, so every property above throws when registered for
    /// one context type but evaluated on another.
    /// </summary>
    internal static UserCalculationContext Self(Selvano.Utils.Calc.Context.BaseContext context)
    {
      return (UserCalculationContext)context;
    }

    /// <summary>
    /// The context root is expected to be a User.
    /// </summary>
    internal static User Root(BaseContext context)
    {
      return (User)context.Root;
    }

    public UserCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
    {
    }
  }
}
