using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
  /// <summary>
  /// Process Analyzer server implementation using SQL
  /// </summary>
  public abstract partial class SqlCore : CoreInterface
  {
    #region IUserManagement Members

    public int SetUser(User user, bool skipAccessCheck, IDictionary<string, string> parameters = null)
    {
      if (!IsSqlServerMetadataDatabase)
        return SetUserInMetadataDatabase(user, skipAccessCheck, parameters);
      using (new DebugTimer("", true))
        return
          SqlDatabaseOperation.OperationWrapper(ConnectionString, true, operation =>
          {
            bool hasBeenInactiveAccount = false;

            //get addGroups values to assert, if we have required permission to add user to given groups
            var addUserToGroups = Functions.GetParameterValue<string>(parameters, "AddGroups", "", true);

            // AddGroups is a comma-separated list of "groupId" or "groupId:roleId" entries, so
            // "5:2,7" yields [5,2] and [7]. Any part that is not an integer makes int.Parse throw
            // once the sequence is enumerated.
            var addUserToGroupsList
              = string.IsNullOrWhiteSpace(addUserToGroups)
                  ? Enumerable.Empty<int[]>()
                  : addUserToGroups
                      .Split(',')
                      .Select(item => item.Split(':').Select(int.Parse).ToArray());

            var userGroups = addUserToGroupsList.Select(item => item[0]);

            var currentUserId = SessionManager.CurrentUserId;

            // Editing only your own record without adding groups needs no permission check.
            // Changing another user, or adding anyone (yourself included) to groups, does.
            if (!skipAccessCheck && (user.IdAsInteger != currentUserId || userGroups.Any()))
              SessionManager.CheckUserPermissionForUserModification(
                user.IdAsInteger != 0 ? (int?) user.IdAsInteger : null, user.IsGroup, userGroups.ToArray());

            string sql;
            var password = Functions.GetParameterValue<string>(parameters, "Password", "", true);

            bool hasLogMessagePermission = SessionManager.UserHasGlobalPermission(PermissionType.UserManagement);

            bool newUser = user.IdAsInteger == 0;

            if (newUser)
            {
              string logMsgFields = hasLogMessagePermission ? ", USR_LOGON_MESSAGE, USR_INACTIVE_ACCOUNT_MESSAGE" : "";
              string logMsgVals = hasLogMessagePermission ?     ", @logOnMessage, @inactiveAccountMessage" : "";

              sql = string.Format(@"
INSERT INTO {0} (USR_LOGON_NAME, USR_FULL_NAME, USR_EMAIL, USR_DESCRIPTION, USR_FLAGS, USR_PASSWORD_HASH, USR_JOIN_TOKENS{1}) VALUES (@logonName, @fullName, @email, @description, @flags, @passwordHash, @joinTokens{2}); 
SELECT SCOPE_IDENTITY()", SqlDatabaseDefs.TN_USER, logMsgFields, logMsgVals);
            }
            else
            {
              // check if does not exist or some area does not have permission (is in restricted area)
              User userFromDb =
                GetUsersWithoutPermissionCheck(operation.Connection, operation.Transaction, new[] { user.IdAsInteger })
                  .FirstOrDefault();

              // A record that the lookup cannot find is treated as unauthorized. Without
              // UserManagement the active state must stay as it is stored, so only user managers
              // can activate or deactivate accounts.
              if
              (
                userFromDb == null ||
                ( !hasLogMessagePermission && userFromDb.IsActive != user.IsActive )
              )
                throw UnauthorizedAccess.Make();

              // Sessions are ended only when a non-group account goes from active to inactive, and
              // never for the caller's own account.
              hasBeenInactiveAccount = !user.IsGroup && userFromDb.IsActive && !user.IsActive && user.IdAsInteger != currentUserId;

              string logMsgAssignments = hasLogMessagePermission ?", USR_LOGON_MESSAGE=@logOnMessage, USR_INACTIVE_ACCOUNT_MESSAGE=@inactiveAccountMessage" : "";

              // On update the hash column is written only when a password is supplied, so an empty
              // password keeps the stored hash. The @passwordHash parameter is still added below
              // and is simply unused in that case.
              string passwordHashAssignment = string.IsNullOrEmpty(password) ? "" : ", USR_PASSWORD_HASH=@passwordHash";

              sql = string.Format(@"
UPDATE {0} SET USR_LOGON_NAME=@logonName, USR_FULL_NAME=@fullName, USR_EMAIL=@email, USR_DESCRIPTION=@description, USR_FLAGS=@flags, USR_JOIN_TOKENS=@joinTokens{1}{3}
WHERE USR_ID={2}
",
                  SqlDatabaseDefs.TN_USER,
                  passwordHashAssignment,
                  user.IdAsInteger,
                  logMsgAssignments);
            }

            using (var command = SqlUtils.CreateCommand(operation.Connection, operation.Transaction, sql, CommandType.Text))
            {
              if (string.IsNullOrEmpty(user.Name))
                throw new ApplicationException("Attempted set empty logon name for user.".Ln("WhiteList.EmptyGivenParameterForUser"));

              command.Parameters.Add(new SqlParameter("@logonName", SqlDbType.NText) { Value = user.Name });
              command.Parameters.AddWithValue("@fullName", user.FullName ?? (object)DBNull.Value);
              command.Parameters.AddWithValue("@email", user.EMail ?? (object)DBNull.Value);
              command.Parameters.AddWithValue("@description", user.Description ?? (object)DBNull.Value);
              command.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = user.Flags });
              // Groups get an empty hash. For users the supplied password is hashed and stored as
              // Base64.
              command.Parameters.Add(new SqlParameter("@passwordHash", SqlDbType.NText) { Value = user.IsGroup ? "" : Convert.ToBase64String(CryptoUtils.HashPassword(password)) });
              var joinTokensString = user.JoinTokensString;
              command.Parameters.AddWithValue("@joinTokens", joinTokensString ?? (object)DBNull.Value);
              if (hasLogMessagePermission)
              {
                command.Parameters.AddWithValue("@logOnMessage", user.LogOnMessage ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@inactiveAccountMessage", user.InactiveAccountMessage ?? (object)DBNull.Value);
              }

              if (user.IdAsInteger != 0)
                command.ExecuteNonQuery(); // update existing user (id is kept from user object)
              else
              {
                try
                {
                  user.Id = Convert.ToInt32(command.ExecuteScalar()); // insert
                }
                catch (SqlException exc)
                {
                  // 2627 is the SQL Server unique-constraint violation. It surfaces here as a
                  // readable "name already taken" error, and any other SQL error is rethrown
                  // unchanged.
                  if (exc.Number == 2627)
                    throw UnsupportedOperation.Make("A user with that name already exists. Please use another name.".Ln("WhiteList.UserNameAlreadyTaken"), //name is unique in table definition
                      "Unsupported operation.".Ln("WhiteList.UnsupportedOperation"));
                  else
                    throw;
                }
              }
            }

            var userId = user.IdAsInteger;

            if (userGroups.Any())
            {
              // Each entry is rewritten as "memberId:groupId:roleId", with role 0 when none was
              // given. For user 42, "5:2,7" becomes "42:5:2,42:7:0".
              string addTokens = string.Join(",", addUserToGroupsList.Select(item => string.Format("{0}:{1}:{2}", user.IdAsInteger, item[0], item.Length > 1 ? item[1] : 0)));
              operation.ModifyUserRelations(SessionManager, new Dictionary<string, string> { { "AddGroups", addTokens } }, true);
            }

            //add user to group classified by token (where user has matching token)
            if (!user.IsGroup && user.JoinToGroupTokens != null)
            {
              //split by token and group id.
              //token (string) => group id + join role id
              var onlyGroupTokens = GetAllUserGroups(operation).SelectMany(item => (item.JoinTokens ?? Enumerable.Empty<KeyValuePair<int, string>>()).Select(token => new Tuple<string, long, int>(token.Value, item.IdAsInteger, token.Key))).ToLookup(key => key.Item1, val => new Tuple<long, int>(val.Item2, val.Item3));

              // Every join token must resolve to exactly one group. An unknown token, or one
              // shared by several groups, throws and aborts the whole SetUser operation, including
              // the insert or update above.
              foreach (var tokenStr in user.JoinToGroupTokens)
              {
                var groupsItems = onlyGroupTokens[tokenStr];

                //we match only tokens with exactly one group
                if (groupsItems.Count() == 1)
                {
                  string addStr =
                    string.Join(",", groupsItems.Select(item =>
                      string.Format("{0}:{1}:{2}", user.IdAsInteger, item.Item1, item.Item2)));

                  operation.ModifyUserRelations(SessionManager,
                    new Dictionary<string, string> {{"AddGroups", addStr}}, true);
                }
                else //no group or multiple groups found
                {
                  throw UnauthorizedAccess.Make();
                }
              }
            }

            // Whoever creates a group becomes its Owner through the built-in Owner role. The
            // non-short-circuit & has no effect here because both operands are plain bools.
            if (user.IsGroup & newUser)
            {
              string addToken = string.Format("{0}:{1}:{2}", currentUserId, user.IdAsInteger, (int)User.GroupRole.Administrator);
              operation.ModifyUserRelations(SessionManager, new Dictionary<string, string> {{"AddGroups", addToken}}, true);
            }

            SessionManager.OnUserPermissionsChanged(userId);

            // The user and relation changes are committed before sessions are finished, so ending
            // sessions acts on the already stored inactive state.
            operation.Commit(true);

            //finish user sessions on inactive account change
            if (hasBeenInactiveAccount)
              operation.FinishUserSessions(userId);

            operation.Commit(false);

            return userId;
          }, "SetUser");
    }
    /// <summary>
    /// SetUser on the metadata database context, in one transaction: the same permission checks and rules, the user row (a
    /// repeated log-on name gets the same error), the groups of AddGroups, the creator of a new group as its administrator, and
    /// the sessions of an account made inactive end. The user table of this schema holds no log-on messages or join tokens, which
    /// the users api neither sends nor shows; they are not stored.
    /// </summary>
    private int SetUserInMetadataDatabase(User user, bool skipAccessCheck, IDictionary<string, string> parameters)
    {
      var addUserToGroups = Functions.GetParameterValue<string>(parameters, "AddGroups", "", true);
      var addUserToGroupsList = string.IsNullOrWhiteSpace(addUserToGroups)
        ? new List<int[]>()
        : addUserToGroups.Split(',').Select(item => item.Split(':').Select(int.Parse).ToArray()).ToList();
      var userGroups = addUserToGroupsList.Select(item => item[0]).ToArray();
      var currentUserId = SessionManager.CurrentUserId;
      if (!skipAccessCheck && (user.IdAsInteger != currentUserId || userGroups.Any()))
        SessionManager.CheckUserPermissionForUserModification(user.IdAsInteger != 0 ? (int?)user.IdAsInteger : null, user.IsGroup, userGroups);
      if (string.IsNullOrEmpty(user.Name))
        throw new ApplicationException("Attempted set empty logon name for user.".Ln("WhiteList.EmptyGivenParameterForUser"));

      var password = Functions.GetParameterValue<string>(parameters, "Password", "", true);
      bool hasLogMessagePermission = SessionManager.UserHasGlobalPermission(PermissionType.UserManagement);
      bool newUser = user.IdAsInteger == 0;
      bool hasBeenInactiveAccount = false;
      if (!newUser)
      {
        var userFromDb = GetUsersFromMetadataDatabase(new[] { user.IdAsInteger }, null, true).FirstOrDefault();
        if (userFromDb == null || (!hasLogMessagePermission && userFromDb.IsActive != user.IsActive))
          throw UnauthorizedAccess.Make();
        hasBeenInactiveAccount = !user.IsGroup && userFromDb.IsActive && !user.IsActive && user.IdAsInteger != currentUserId;
      }

      return PaContext.OperationWrapper(ConnectionString, dbContext =>
      {
        using var transaction = dbContext.Database.BeginTransaction();
        var now = DateTime.Now;
        var dbUser = newUser ? new DbUser { CreatedDate = now } : dbContext.Users.Single(item => item.Id == user.IdAsInteger);
        // The signed-in user creates or modifies the row. A user that a sign-in creates (nobody signed in) is its own creator, as
        // the audit columns' migration records the users it finds; the foreign keys let the row name itself only once it exists.
        var modifiedBy = currentUserId != 0 ? currentUserId : newUser ? dbContext.Users.Min(item => item.Id) : user.IdAsInteger;
        if (newUser)
          dbUser.CreatedByUserId = modifiedBy;
        dbUser.LastModifiedByUserId = modifiedBy;
        dbUser.LastModifiedDate = now;
        dbUser.LogOnName = user.Name;
        dbUser.FullName = user.FullName;
        dbUser.Email = user.EMail;
        dbUser.Description = user.Description;
        dbUser.Flags = user.Flags;
        // On update an empty password keeps the stored hash; groups get an empty hash.
        if (newUser || !string.IsNullOrEmpty(password))
          dbUser.PasswordHash = user.IsGroup ? "" : Convert.ToBase64String(CryptoUtils.HashPassword(password));
        if (newUser)
          dbContext.Users.Add(dbUser);
        try
        {
          dbContext.SaveChanges();
        }
        catch (Exception exception) when (exception.GetBaseException().IsUniqueIndexViolation())
        {
          throw UnsupportedOperation.Make("A user with that name already exists. Please use another name.".Ln("WhiteList.UserNameAlreadyTaken"),
            "Unsupported operation.".Ln("WhiteList.UnsupportedOperation"));
        }
        if (newUser && currentUserId == 0)
        {
          dbUser.CreatedByUserId = dbUser.LastModifiedByUserId = dbUser.Id;
          dbContext.SaveChanges();
        }
        user.Id = dbUser.Id;
        var userId = dbUser.Id;

        if (userGroups.Any())
          dbContext.ModifyUserRelations(SessionManager, new Dictionary<string, string> { { "AddGroups",
            string.Join(",", addUserToGroupsList.Select(item => string.Format("{0}:{1}:{2}", userId, item[0], item.Length > 1 ? item[1] : 0))) } }, true);
        if (user.IsGroup && newUser)
          dbContext.ModifyUserRelations(SessionManager, new Dictionary<string, string> { { "AddGroups",
            string.Format("{0}:{1}:{2}", currentUserId, userId, (int)User.GroupRole.Administrator) } }, true);
        SessionManager.OnUserPermissionsChanged(userId);

        if (hasBeenInactiveAccount)
        {
          foreach (var session in dbContext.Sessions.Where(session => session.UserId == userId && session.FinishedDate == null))
            session.FinishedDate = session.LastAccess = now;
          dbContext.SaveChanges();
        }
        transaction.Commit();
        return userId;
      }, nameof(SetUser));
    }
    #endregion

    private IEnumerable<User> GetAllUserGroups(SqlDatabaseOperation operation)
    {
      return GetUsersWithoutPermissionCheck(operation.Connection, operation.Transaction, null, new Dictionary<string, string> { {
        "GroupsOnly", true.ToString(CultureInfo.InvariantCulture) } });
    }

    /// <summary>
    /// Returns the ids a user may query: the user itself, every group it belongs to, and the
    /// members of those groups. Members holding the ClassicGroupMember role are listed only for
    /// groups in which the user is Owner. Members of groups the user joined as ClassicGroupMember
    /// stay hidden, whatever their role.
    /// </summary>
    public static IEnumerable<int> GetQueriableUsersForUser(SqlConnection connection, SqlTransaction transaction, int userId)
    {
      var command = connection.CreateCommand(
        transaction, string.Format(@"
(
  SELECT @userId
)
UNION
(
  SELECT USG_GROUP_ID 
  FROM 
    {0}
  WHERE USG_MEMBER_ID = @userId
)
UNION
(
  SELECT USG_MEMBER_ID 
  FROM 
    {0} 
  WHERE 
    (COALESCE(USG_ROLE_ID, 0) <> {1} AND 
      (USG_GROUP_ID IN 
        (
          SELECT
            USG_GROUP_ID
          FROM {0}
          WHERE USG_MEMBER_ID = @userId AND COALESCE(USG_ROLE_ID, 0) <> {1}
        )
      )
    ) 
    OR
    (COALESCE(USG_ROLE_ID, 0) = {1} AND 
      (USG_GROUP_ID IN 
        (
          SELECT
            USG_GROUP_ID
          FROM {0}
          WHERE USG_MEMBER_ID = @userId AND COALESCE(USG_ROLE_ID, 0) = {2}
        )
      )
    )
)
", SqlDatabaseDefs.TN_USER_GROUP, (int)User.GroupRole.Member, (int)User.GroupRole.Administrator)); //all members or 1st level group owners)
      // The statement is executed once here and run again for reading below.
      command.Parameters.Add(new SqlParameter("@userId", SqlDbType.Int) { Value = userId });
      command.ExecuteNonQuery();

      var queriableUsers = new List<int>();
      using (var reader = command.ExecuteStackReader())
      {
        while (reader.Read())
        {
          queriableUsers.Add(reader.GetInt32());
        }
      }

      return queriableUsers;
    }

    /// <summary>
    /// Get users from database.
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="transaction"></param>
    /// <param name="userIds"></param>
    /// <param name="parameters"></param>
    /// <param name="isUserManager">If false then filter only accessible users, otherwise return all users</param>
    /// <param name="publicDataOnly"></param>
    /// <param name="filterInaccessible">If user does not have <see cref="PermissionType.UserManagement"/> permission, filter inaccessible users to be returned.</param>
    public IEnumerable<User> GetUsersWithoutPermissionCheck(SqlConnection connection, SqlTransaction transaction, IEnumerable<int> userIds = null, IDictionary<string, string> parameters = null, bool isUserManager = true, bool publicDataOnly = false, bool filterInaccessible = false)
    {
      // A List argument is used as is, and any other sequence is materialized once.
      Func<List<int>> userIdsListConverter = () => userIds as List<int> ?? userIds.ToList();

      List<int> userIdsList = userIds != null ? userIdsListConverter() : null;
      // An explicit but empty id list means nothing was asked for, which differs from null,
      // meaning no id filter.
      if (userIds != null && !userIdsList.Any())
        return Enumerable.Empty<User>(); //nothing was selected
      int currentUserId = SessionManager.CurrentUserId;
      var items = new Dictionary<long, User>();

      string userIdFilter = "";
      string readAccessFilter = "";
      string roleTableFilter = "";
      HashSet<int> acceptedIds = null;

      //filter users related to model
      var modelId = Functions.GetParameterValue<long>(parameters, "UsersRelatedToModel");
      // Model-related users are added to any explicitly requested ids. Inaccessible ones are then
      // always filtered out instead of raising an error.
      if (modelId != 0)
      {
        // A filter/view id is first mapped to its model id.
        if (GenericModel.GetIdTypeFromParameters(parameters) == GenericModel.IdType.Filter)
        {
          modelId = GetModelIdForViewId(modelId);
        }

        userIdsList = (userIdsList ?? new List<int>()).Concat(SqlUtils.GetUserIdsRelatedToModel(connection, transaction, modelId)).Distinct().ToList();
        if (!userIdsList.Any())
          return Enumerable.Empty<User>(); //nothing is related to the model
        filterInaccessible = true; //we bluntly filter inaccessible users here, as we don't want access for all users in project. 
      }

      // Non-managers are limited to the ids from GetQueriableUsersForUser plus themselves.
      if (!isUserManager)
      {
        acceptedIds = new HashSet<int>(
          new[] {currentUserId}
          .Concat(GetQueriableUsersForUser(connection, transaction, currentUserId))); //user who has requested and his groups must be included

        if (userIdsList != null)
        {
          // Without filterInaccessible a single non-visible requested id fails the whole call.
          // With it, non-visible ids are silently dropped.
          if (!filterInaccessible)
          {
            if (userIdsList.Any(item => !acceptedIds.Contains(item)))
              throw UnauthorizedAccess.Make();
          }
          else
          {
            acceptedIds.IntersectWith(userIdsList);
            userIdsList = acceptedIds.ToList(); //get only users which requesting user can see. 
          }
        }
        else
          userIdsList = acceptedIds.ToList(); //everybody can see itself

        // If nothing remains visible the result is empty and no query runs.
        if (!userIdsList.Any())
          return Enumerable.Empty<User>();
      }

      var command = connection.CreateCommand(transaction, null);

      if (userIdsList != null && userIdsList.Any())
      {
        string usersStr = string.Join(",", userIdsList);

        // user can see user and role from his group
        userIdFilter =
  @"
  USR_ID IN (" + usersStr + ")\r\n";

        // The same visibility rule is applied to relation rows, so non-managers do not see
        // memberships of groups they cannot read.
        if (!isUserManager)
        {
          readAccessFilter = //readability of groups
  $@"
(
  USG_GROUP_ID IN ({string.Join(",", acceptedIds)})
  AND
  (COALESCE(USG_ROLE_ID, 0) <> {(int)User.GroupRole.Member} OR 
    (USG_GROUP_ID IN 
      (
        SELECT
          USG_GROUP_ID
        FROM {SqlDatabaseDefs.TN_USER_GROUP}
        WHERE USG_MEMBER_ID = @currentUserId AND COALESCE(USG_ROLE_ID, 0) = {(int)User.GroupRole.Administrator}
      )
    )
  )
)
";
          command.Parameters.Add(new SqlParameter("@currentUserId", SqlDbType.Int) { Value = currentUserId });
        }

        // IncludeGroupsForUsers adds, with OR, the groups that the selected users belong to, still
        // restricted by the read-access filter.
        if
          (Functions.GetParameterValue(parameters, "IncludeGroupsForUsers", false, true))
        {
          userIdFilter +=
          $@"
  OR USR_ID IN (
    SELECT USG_GROUP_ID 
    FROM {SqlDatabaseDefs.TN_USER_GROUP}
    WHERE USG_MEMBER_ID IN ({usersStr})
      {readAccessFilter.IfNotEmptyReturn("AND " + readAccessFilter, "")}
  )
";
        }
      }

      // The parentheses keep the OR added above from mixing with the AND conditions appended
      // below.
      if (!string.IsNullOrEmpty(userIdFilter))
        userIdFilter = "(" + userIdFilter + ")";

      //filter login
      var acName = Functions.GetParameterValue<string>(parameters, "LogOnName", "", true);
      if (!string.IsNullOrEmpty(acName))
      {
        // The login, model, project and type filters are all combined with AND. Without an id
        // filter any one of them can stand alone.
        userIdFilter += userIdFilter.IfNotEmptyReturn(" AND ", "") + "(USR_LOGON_NAME = @logonName)";
        command.Parameters.Add(new SqlParameter("@logonName", SqlDbType.NVarChar) {Value = acName});
      }

      //filter users of given model
      var modeId = Functions.GetParameterValue<int>(parameters, "OnlyUsersOfModel", 0, true);
      if (modeId != 0)
      {
        userIdFilter += userIdFilter.IfNotEmptyReturn(" AND ", "") +
          $"(0 < (SELECT COUNT(1) FROM {SqlDatabaseDefs.TN_USER_ROLE} WHERE URO_PROJECT_ID = ({SqlDatabaseOperationBase.GetProjectIdByModelIdSql("@modelId")}) AND URO_USER_ID = USR_ID))";
        command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) {Value = modeId});
      }

      //filter users of given project
      var projectId = Functions.GetParameterValue<int>(parameters, "OnlyUsersOfProject", 0, true);
      if (projectId != 0)
      {
        userIdFilter += userIdFilter.IfNotEmptyReturn(" AND ", "") +
                        $"(0 < (SELECT COUNT(1) FROM {SqlDatabaseDefs.TN_USER_ROLE} WHERE URO_PROJECT_ID = @projectId AND URO_USER_ID = USR_ID))";
        command.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
      }

      // When roles are included, a third result set of project roles is read after the relations.
      var includeRoles = Functions.GetParameterValue(parameters, "IncludeRoles", defaultValue: false);

      //filter only normal users
      if (Functions.GetParameterValue(parameters, "UsersOnly", defaultValue: false))
      {
        userIdFilter += userIdFilter.IfNotEmptyReturn(" AND ", "") +
                        $"(COALESCE(USR_FLAGS, 0) & {(int)User.Type.Group} = 0)";
      }
      //filter only groups
      if (Functions.GetParameterValue(parameters, "GroupsOnly", defaultValue: false))
      {
        userIdFilter += userIdFilter.IfNotEmptyReturn(" AND ", "") + 
          $"(COALESCE(USR_FLAGS, 0) & {(int)User.Type.Group} = {(int)User.Type.Group})";
      }

      //get all users if they have permission, otherwize ourself or group to which we belong

      //(PA_USER_GROUP (filtered by above condition using @currentUserId parameter) + reader.NextResult() of from PA_USER mixing is to get all relations of accessible users. At the other hand, PA_USER_GROUP is every relation even to the users out of our reach).
      command.CommandText = publicDataOnly ?

        $@"
SELECT
  USR_ID,
  USR_LOGON_NAME,
  USR_FULL_NAME,
  USR_EMAIL,
  USR_DESCRIPTION,
  (USR_FLAGS & @publicUserFlags) AS USR_FLAGS,
  CAST(NULL AS NVARCHAR(MAX)) AS USR_LOGON_MESSAGE,
  CAST(NULL AS NVARCHAR(MAX)) AS USR_INACTIVE_ACCOUNT_MESSAGE,
  CAST(NULL AS NVARCHAR(MAX)) AS USR_JOIN_TOKENS
FROM 
  {SqlDatabaseDefs.TN_USER}
    {roleTableFilter}
{userIdFilter.IfNotEmptyReturn("WHERE " + userIdFilter, "")}
" :

        $@"
DECLARE @users TABLE (
  USR_ID INT,
  USR_LOGON_NAME NVARCHAR(MAX),
  USR_FULL_NAME NVARCHAR(MAX),
  USR_EMAIL NVARCHAR(MAX),
  USR_DESCRIPTION NVARCHAR(MAX),
  USR_FLAGS INT,
  USR_LOGON_MESSAGE NVARCHAR(MAX),
  USR_INACTIVE_ACCOUNT_MESSAGE NVARCHAR(MAX),
  USR_JOIN_TOKENS NVARCHAR(MAX)
)
INSERT INTO
  @users
SELECT
  USR_ID,
  USR_LOGON_NAME,
  USR_FULL_NAME,
  USR_EMAIL,
  USR_DESCRIPTION,
  USR_FLAGS,
  USR_LOGON_MESSAGE,
  USR_INACTIVE_ACCOUNT_MESSAGE,
  USR_JOIN_TOKENS
FROM 
  {SqlDatabaseDefs.TN_USER}
    {roleTableFilter}
{userIdFilter.IfNotEmptyReturn("WHERE " + userIdFilter, "")}

SELECT
  USR_ID,
  USR_LOGON_NAME,
  USR_FULL_NAME,
  USR_EMAIL,
  USR_DESCRIPTION,
  USR_FLAGS,
  USR_LOGON_MESSAGE,
  USR_INACTIVE_ACCOUNT_MESSAGE,
  USR_JOIN_TOKENS
FROM
  @users;

SELECT
  USG_MEMBER_ID,
  USG_GROUP_ID,
  COALESCE(USG_ROLE_ID, 0) AS USG_ROLE_ID
FROM
  @users
    RIGHT OUTER JOIN {SqlDatabaseDefs.TN_USER_GROUP} ON 
      USG_MEMBER_ID=USR_ID
{readAccessFilter.IfNotEmptyReturn("WHERE " + readAccessFilter, "")}
;
" + (includeRoles ? $@"
SELECT
  USR_ID,
  URO_ID,
  URO_PROJECT_ID,
  URO_ROLE_ID
FROM
  @users
    INNER JOIN {SqlDatabaseDefs.TN_USER_ROLE} ON URO_USER_ID=USR_ID
{userIdFilter.IfNotEmptyReturn("WHERE " + userIdFilter, "")};
" : "");

      // In public mode USR_FLAGS is masked down to the Group bit, and the message and token
      // columns come back as NULL. The parameter is added in both modes but is referenced only in
      // the public query.
      command.Parameters.AddWithValue("@publicUserFlags", (int)User.Type.Group);

      using (var reader = command.ExecuteStackReader())
      {
        // User rows are read until CreateFromDatabase returns null, which ends the first result
        // set.
        while (true)
        {
          var user = User.CreateFromDatabase(reader, User.ReadMode.Full, true);

          if (user == null)
            break;

          items[user.IdAsInteger] = user;
        }

        // This moves to the relation rows. The RIGHT OUTER JOIN also returns relations whose
        // member is not in @users, so a group's members are filled in even when those members were
        // not selected.
        reader.NextResult();

        while (reader.Read())
        {
          int userId = reader.GetInt32();
          int inGroupId = reader.GetInt32();
          //group membership user role / group role level (not in project perspective)
          int groupRoleId = reader.GetInt32();

          User user;

          // Each relation is attached on whichever side was loaded: to the member's InUserGroups
          // and/or to the group's GroupMembers. Rows for which neither side was loaded are
          // ignored.
          if (items.TryGetValue(userId, out user))
            user.InUserGroups.Add(inGroupId, groupRoleId);

          if (items.TryGetValue(inGroupId, out user))
            user.GroupMembers.Add(userId, groupRoleId);
        }

        if (includeRoles)
        {
          reader.NextResult();

          while (reader.Read())
          {
            int userId = reader.GetInt32();

            // Role rows come from a join on @users, so every USR_ID here is already a key in items
            // and the indexer does not throw.
            var user = items[userId];
            user.AddProjectRoleFromDatabase(reader);
          }
        }
      }
      return items.Values;
    }

    /// <summary>
    /// Returns users filtered by permission. Method itself do not check permission (creates its own operation). Used in static methods etc.
    /// </summary>
    /// <param name="userIds"></param>
    /// <param name="parameters"></param>
    /// <param name="isUserManager">If false then filter only accessible users, otherwise return all users</param>
    /// <returns></returns>
    public IEnumerable<User> GetUsersWithoutPermissionCheck(IEnumerable<int> userIds = null, IDictionary<string, string> parameters = null, bool isUserManager = true)
    {
      // An empty id list returns at once without opening a database operation.
      if (userIds != null && !userIds.Any())
        return Enumerable.Empty<User>();
      if (!IsSqlServerMetadataDatabase)
        return GetUsersFromMetadataDatabase(userIds, parameters, isUserManager);

      return SqlDatabaseOperation.OperationWrapper(
        () => SqlDatabaseOperation.GetSafeOperation(ConnectionString, SessionManager), operation =>
        {
          return GetUsersWithoutPermissionCheck(operation.Connection, operation.Transaction, userIds, parameters, isUserManager);
        }, "GetUsersWithoutPermissionCheck");
    }

    /// <summary>
    /// The users on the metadata database context, by the same rules: a non-manager sees only itself, its groups and the members
    /// of the groups it administers (GetQueriableUsersForUser), and asking for others fails; the filters that callers pass
    /// (UsersOnly, GroupsOnly, OnlyUsersOfProject); the memberships of the users read (a non-manager's only within the groups it
    /// sees, plain members only where it administers the group) and, with IncludeRoles, their role assignments.
    /// </summary>
    private IEnumerable<User> GetUsersFromMetadataDatabase(IEnumerable<int> userIds, IDictionary<string, string> parameters, bool isUserManager)
    {
      int currentUserId = SessionManager.CurrentUserId;
      return PaContext.OperationWrapper(ConnectionString, dbContext =>
      {
        var userIdsList = userIds?.ToList();
        IQueryable<DbUserGroup> relations = dbContext.UserGroups;
        if (!isUserManager)
        {
          var memberships = dbContext.UserGroups.Where(membership => membership.MemberId == currentUserId).ToList();
          var nonMemberRoleGroupIds = memberships.Where(membership => (membership.RoleId ?? 0) != (int)User.GroupRole.Member).Select(membership => membership.GroupId).ToList();
          var administeredGroupIds = memberships.Where(membership => (membership.RoleId ?? 0) == (int)User.GroupRole.Administrator).Select(membership => membership.GroupId).ToList();
          var acceptedIds = new[] { currentUserId }
            .Concat(memberships.Select(membership => membership.GroupId ?? 0))
            .Concat(dbContext.UserGroups.Where(membership =>
                ((membership.RoleId ?? 0) != (int)User.GroupRole.Member && nonMemberRoleGroupIds.Contains(membership.GroupId)) ||
                ((membership.RoleId ?? 0) == (int)User.GroupRole.Member && administeredGroupIds.Contains(membership.GroupId)))
              .Select(membership => membership.MemberId ?? 0).ToList()).Distinct().ToList();
          if (userIdsList != null && userIdsList.Any(id => !acceptedIds.Contains(id)))
            throw UnauthorizedAccess.Make();
          userIdsList ??= acceptedIds;
          relations = relations.Where(membership => acceptedIds.Contains(membership.GroupId ?? 0)
            && ((membership.RoleId ?? 0) != (int)User.GroupRole.Member || administeredGroupIds.Contains(membership.GroupId)));
        }

        IQueryable<DbUser> users = dbContext.Users;
        if (userIdsList != null)
          users = users.Where(user => userIdsList.Contains(user.Id));
        var projectId = Functions.GetParameterValue<int>(parameters, "OnlyUsersOfProject", 0, true);
        if (projectId != 0)
          users = users.Where(user => dbContext.UserRoles.Any(userRole => userRole.ProjectId == projectId && userRole.UserId == user.Id));
        if (Functions.GetParameterValue(parameters, "UsersOnly", defaultValue: false))
          users = users.Where(user => ((user.Flags ?? 0) & (int)User.Type.Group) == 0);
        if (Functions.GetParameterValue(parameters, "GroupsOnly", defaultValue: false))
          users = users.Where(user => ((user.Flags ?? 0) & (int)User.Type.Group) == (int)User.Type.Group);
        var includeRoles = Functions.GetParameterValue(parameters, "IncludeRoles", defaultValue: false);

        var items = users.OrderBy(user => user.Id).ToList().ToDictionary(user => user.Id, user => new User(user.Id, user.LogOnName ?? "", user.FullName, user.Email,
          user.Description, 0, null, user.DefaultDashboard, user.CreatedByUserId, user.LastModifiedByUserId, user.CreatedDate, user.LastModifiedDate)
        {
          Flags = user.Flags ?? 0,
          Roles = includeRoles ? new List<User.ProjectRole>() : null
        });
        var itemIds = items.Keys.ToList();
        // Each membership goes to whichever side was read: the member's groups and the group's members.
        foreach (var membership in relations.Where(membership => itemIds.Contains(membership.MemberId ?? 0) || itemIds.Contains(membership.GroupId ?? 0)).ToList())
        {
          if (items.TryGetValue(membership.MemberId ?? 0, out var member))
            member.InUserGroups.Add(membership.GroupId ?? 0, membership.RoleId ?? 0);
          if (items.TryGetValue(membership.GroupId ?? 0, out var group))
            group.GroupMembers.Add(membership.MemberId ?? 0, membership.RoleId ?? 0);
        }
        if (includeRoles)
          foreach (var userRole in dbContext.UserRoles.Where(userRole => itemIds.Contains(userRole.UserId ?? 0)).ToList())
            items[userRole.UserId.Value].Roles.Add(new User.ProjectRole(userRole.Id, userRole.ProjectId ?? 0, userRole.RoleId ?? 0));
        return items.Values.ToList();
      }, nameof(GetUsersWithoutPermissionCheck));
    }

    public IEnumerable<User> GetUsers(IEnumerable<int> ids, IDictionary<string, string> parameters = null)
    {
      using (new DebugTimer("", true))
      {
        // Holders of UserManagement see all users. Everyone else gets only the ids visible to
        // them.
        bool isUserManager = SessionManager.UserHasGlobalPermission(PermissionType.UserManagement);
        return GetUsersWithoutPermissionCheck(ids, parameters, isUserManager);
      }
    }

    public IEnumerable<User> GetUserPublicData(SqlDatabaseOperationBase operation, IEnumerable<int> userIds = null)
    {
      if (userIds != null && !userIds.Any())
        return Enumerable.Empty<User>();
      // Public data always filters out inaccessible ids instead of throwing, and returns only the
      // public columns.
      bool isUserManager = SessionManager.UserHasGlobalPermission(PermissionType.UserManagement);
      return GetUsersWithoutPermissionCheck((SqlConnection)operation.Connection, (SqlTransaction)operation.Transaction, userIds, null, isUserManager, true, true);
    }

    public IEnumerable<User> GetUserPublicData(IEnumerable<int> userIds)
    {
      if (userIds != null && !userIds.Any())
        return Enumerable.Empty<User>();
      bool isUserManager = SessionManager.UserHasGlobalPermission(PermissionType.UserManagement);

      if (!IsSqlServerMetadataDatabase)
      {
        // The public columns of the users read through the metadata database context; those the current user may not see are left out.
        var ids = userIds?.ToList();
        return GetUsersFromMetadataDatabase(isUserManager ? ids : null, null, isUserManager).Where(user => ids == null || ids.Contains(user.IdAsInteger))
          .Select(user => new User(user.Id, user.Name, user.FullName, user.EMail, user.Description) { Flags = user.Flags & (int)User.Type.Group }).ToList();
      }

      return
        SqlDatabaseOperation.OperationWrapper(
          () => SqlDatabaseOperation.GetSafeOperation(ConnectionString, SessionManager), operation =>
          {
            return GetUsersWithoutPermissionCheck(operation.Connection, operation.Transaction, userIds, null, isUserManager, true, true);
          }, "GetUserPublicData");
    }

    /// <summary>
    /// Idea feed store of this core's database.
    /// </summary>
    public Selvano.ProcessAnalyzer.Common.IdeaFeed.SqlCore IdeaFeed => new Selvano.ProcessAnalyzer.Common.IdeaFeed.SqlCore(SessionManager, ConnectionString);

    public IEnumerable<Role> GetUserRoles(IDictionary<string, string> parameters = null)
    {
      return PermissionManager.GetUserRoles();
    }
  }
}
