/*
 * Records and maintains operation-status rows in the database. It writes a new operation entry
 * with sanitized parameters and a matching log line, refreshes heartbeat timestamps for sessions
 * and operations linked to running scripts, and applies role and group changes parsed from string
 * parameters. The heartbeat path goes from each script's newest open script log to its operation,
 * then to that operation's session. Both heartbeat updates use ExecuteUpdate and bypass the change
 * tracker, while the log entry goes through Add and SaveChanges.
 */
using Microsoft.EntityFrameworkCore;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System.Diagnostics;
using System.Reflection;
using CoreObject;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Session;

public abstract partial class PaContext : DbContext
{
    /// <summary>
    /// Stamps now onto the LastAccess of unfinished sessions and the LastPollingTime of unfinished
    /// operations reached from the given scripts' open type-0 script logs.
    /// </summary>
    private static void UpdateScriptHeartbeats(ICollection<long> scriptIds, DateTime now, PaContext dbContext)
    {
        // Returns before the join query when none of the scripts has an open type-0 log.
        if (!dbContext.ScriptLogs.Where(scl => scriptIds.Contains(scl.ScriptId.Value) && scl.Type == 0 && scl.EndTime == null).GroupBy(scl => scl.ScriptId).Select(g => new
        {
            ScriptId = g.Key,
            LogId = g.Max(scl => scl.Id)
        }).Any())
        {
            return;
        }

        // For each script, takes the highest open log Id, reads that log's OperationId, and keeps
        // it only if the matching operation has no EndTime. For example, open logs 10 and 12 for
        // script 3 select log 12 and its operation.
        var operationSessions = dbContext.ScriptLogs.Where(scl => scriptIds.Contains(scl.ScriptId.Value) && scl.Type == 0 && scl.EndTime == null).GroupBy(scl => scl.ScriptId).Select(g => new
        {
            ScriptId = g.Key,
            LogId = g.Max(scl => scl.Id)
        }).Join(
            inner: dbContext.ScriptLogs,
            outerKeySelector: latest => latest.LogId,
            innerKeySelector: scl => scl.Id,
            resultSelector: (latest, scl) => scl.OperationId).Join(
                inner: dbContext.OperationStatuses.Where(op => op.EndTime == null),
                outerKeySelector: opId => opId,
                innerKeySelector: op => (long?)op.Id,
                resultSelector: (opId, op) => new
                {
                    Id = op.Id,
                    SessionId = op.SessionId
                }).ToList();
        // Open logs can exist while their operations have already ended, which leaves this list
        // empty.
        if (!operationSessions.Any())
        {
            return;
        }

        // Both updates run as direct SQL statements, so tracked entities in this context are not
        // refreshed with the new timestamps.
        dbContext.Sessions.Where(s => operationSessions.Select(os => os.SessionId).Contains(s.SessionId) && s.FinishedDate == null).ExecuteUpdate(setters => setters.SetProperty(s => s.LastAccess, s => now));
        dbContext.OperationStatuses.Where(o => operationSessions.Select(os => os.Id).Contains(o.Id)).ExecuteUpdate(setters => setters.SetProperty(o => o.LastPollingTime, o => now));
    }

    public long WriteOperationLogEntry(string sessionId, int? userId, ModelViewId ids, string operationName, object parameters, int databaseVersion, DateTime? startTime = null, DateTime? endTime = null, string message = null, Exception exception = null, int flags = 0)
    {
        // A null parameters object becomes an empty dictionary, so the JSON below is always an
        // object that can take the extra key.
        if (parameters == null)
        {
            parameters = new Dictionary<string, string>();
        }

        var parametersJson = JToken.FromObject(parameters, Constants.JsonSerializerInstance);
        string identifier = ExtensionMethods.GetMethodNameForLogging(MethodBase.GetCurrentMethod());
        var sessionGuid = Guid.Empty;
        // A null session id leaves sessionGuid at Guid.Empty. A non-GUID id also ends at
        // Guid.Empty after the failed TryParse, and the raw value is kept in the JSON under
        // EXTERNAL_SESSION.
        if (sessionId != null && !Guid.TryParse(sessionId, out sessionGuid))
        {
            Log.WriteLogEntry("Attempted to write external session id into operation status log:" + sessionId, ErrorCode.Warning, null, identifier);
            parametersJson["EXTERNAL_SESSION"] = sessionId;
        }

        // The same sanitized string is used for the log line and for both AdditionalData and
        // Parameters.
        string additionalData = Utils.RemoveSensitiveData(parametersJson);
        string activityId = System.Diagnostics.Activity.Current?.Id;
        Log.WriteLogEntry($"{operationName} \t{sessionId} \t{activityId ?? "<no request id>"} \t{userId?.ToString() ?? "<no user>"} \t{ids?.ToString() ?? "<no context>"} \t{message ?? "<no message>"} \t{additionalData ?? "<no parameters>"}", ErrorCode.Info, null, identifier);

        using var operationLogTimer = new DebugTimer("Write operationLog entry", true, nameof(WriteOperationLogEntry));
        DateTime now = DateTime.Now;

        var operationStatus = new DbOperationStatus
        {
            SessionId = sessionGuid,
            UserId = userId is not null and not 0 ? userId : default,
            ViewId = ids?.ViewId,
            Flags = (OperationStatus.FlagsType)flags,
            StartTime = startTime ?? now,
            EndTime = endTime,
            Name = string.IsNullOrEmpty(operationName) ? "Unknown" : operationName,
            AdditionalData = additionalData,
            Message = !string.IsNullOrEmpty(message) ? message : null,
            RequestId = activityId,
            ModelId = ids?.ModelId,
            Parameters = additionalData,
            LastPollingTime = startTime ?? now
        };


        string exceptionText = exception != null ? ExtensionMethods.GetFullExceptionText(exception) : null;
        if (!string.IsNullOrEmpty(exceptionText))
        {
            // The exception text replaces an empty message or is appended after the message with a
            // separator.
            operationStatus.Message = string.IsNullOrEmpty(message) ? exceptionText : message + "\\r\\n\\r\\n" + exceptionText;
        }

        OperationStatuses.Add(operationStatus);
        SaveChanges();
        // Only the Add and SaveChanges time counts toward the slowness check, because the timer
        // starts after the log line is written.
        var slowNessCode = SqlUtils.SqlQueryDurationErrorCodesForLogWrite(operationLogTimer.GetElapsedTime());
        if (slowNessCode != ErrorCode.Info)
        {
            ProgressHelper.AddMessage(identifier, "Slow SQL insert. Write operationLog entry completed " + operationLogTimer.GetElapsedTimeString() + ".", ErrorCode.Warning, true);
        }

        // The Id is read after SaveChanges, so it holds the key generated by the database.
        return operationStatus.Id;
    }

    public void ModifyUserRelations(ISessionManager sessionManager, IDictionary<string, string> parameters, bool skipAccessCheck = false)
    {
        var addRoles = Functions.GetParameterValue(parameters, "AddRoles", String.Empty, true);
        if (!string.IsNullOrEmpty(addRoles))
        {
            // Each comma-separated item is split on colons into longs. For example, "5:7,6:8"
            // yields [5,7] and [6,8]. The Select is deferred, so a non-numeric part throws
            // FormatException only when the callee enumerates the items.
            var addRolesArray = addRoles.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
            ModifyUserRoles(sessionManager, addRolesArray);
        }

        var removeRoles = Functions.GetParameterValue(parameters, "RemoveRoles", String.Empty, true);
        if (!string.IsNullOrEmpty(removeRoles))
        {
            var removeRolesArray = removeRoles.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
            // The changes run in a fixed order: roles added, roles removed, groups added, groups
            // removed.
            ModifyUserRoles(sessionManager, removeRolesArray, true);
        }

        var addToGroups = Functions.GetParameterValue(parameters, "AddGroups", String.Empty, true);
        if (!string.IsNullOrEmpty(addToGroups))
        {
            var addToGroupsArray = addToGroups.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
            // skipAccessCheck is passed only to the group operations, not to the role changes.
            AddUserGroups(sessionManager, addToGroupsArray, skipAccessCheck);
        }

        var removeFromGroups = Functions.GetParameterValue(parameters, "RemoveGroups", String.Empty, true);
        if (!string.IsNullOrEmpty(removeFromGroups))
        {
            var removeFromGroupsArray = removeFromGroups.Split(',').Select(item => item.Split(':').Select(long.Parse).ToArray());
            RemoveUserGroups(sessionManager, removeFromGroupsArray, skipAccessCheck);
        }
    }

}
