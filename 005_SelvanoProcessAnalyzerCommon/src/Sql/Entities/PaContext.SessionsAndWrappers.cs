/*
 * Manages user and system session rows and wraps database work in logging and retry helpers. New
 * sessions are saved at once. A session is rebuilt only from an unfinished row, and
 * PeriodicDatabaseUpdate closes rows that are idle or too old; the same method also cancels script
 * operations whose polling has stopped. Every OperationWrapper overload ends in the
 * two-type-parameter overload, which builds a context, runs the work, disposes the context, logs
 * the outcome and rethrows failures. ExecutionStrategyWrapper instead runs the work inside the
 * provider's execution strategy.
 */
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Snowflake.Data.Client;
using Snowflake.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public abstract partial class PaContext : DbContext
{
    /// <summary>
    /// Turns on EF Core detailed errors, which add column-level context to exceptions raised while
    /// reading query results.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.EnableDetailedErrors();
    }

    /// <summary>
    /// Returns the first element found for the path, or null when the sequence is empty.
    /// </summary>
    public DbDashboard GetElementBehindIdentifierPath(long? startProjectId, string path, bool isRootProject)
    {
        return GetElementsBehindIdentifierPath(startProjectId, path, isRootProject).FirstOrDefault();
    }

    /// <summary>
    /// Runs data-annotation validation on every tracked entity that is Added or Modified, checking
    /// all properties. The first entity that fails throws, using the first collected message or a
    /// generic one when there is none.
    /// </summary>
    private void Validate()
    {
        var validationContexts = ChangeTracker.Entries()
                .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
                .Select(x => x.Entity);

        var validationResults = new List<ValidationResult>();

        foreach (var context in validationContexts)
        {
            var vc = new ValidationContext(context);

            if (!Validator.TryValidateObject(context, vc, validationResults, true))
                throw DbObjectValidationError.Make(context, validationResults.FirstOrDefault()?.ErrorMessage ?? "Validation error");
        }
    }

    /// <summary>
    /// Inserts a session row and stamps the user's LastLoginDate, using one timestamp for both.
    /// ExecuteUpdate goes to the database immediately and is not part of SaveChanges, so the login
    /// date is written even if saving the session later fails.
    /// </summary>
    internal Guid CreateUserSession(int userId, string? logOnName, AuthenticationMethod authMethod, string userIpAddress, string clientVersion, string serverVersion, string? additionalData)
    {
        var now = DateTime.Now;

        var session = new DbSession
        {
            UserId = userId,
            UserLogonName = logOnName,
            CreatedDate = now,
            LastAccess = now,
            UserIpAddress = userIpAddress,
            ClientVersion = clientVersion,
            ServerVersion = serverVersion,
            AdditionalData = additionalData,
            AuthenticationMethod = (int)authMethod
        };

        Sessions.Add(session);

        Users.Where(u => u.Id == userId).ExecuteUpdate(setters =>
        {
            setters.SetProperty(u => u.LastLoginDate, now);
        });

        this.SaveChanges();

        // SessionId is read after SaveChanges, so any value the database generates for it is
        // available here.
        return session.SessionId;
    }

    /// <summary>
    /// Like a user session but with no user id or logon name, and with the System authentication
    /// method.
    /// </summary>
    internal Guid CreateSystemSession(string clientVersion, string serverVersion, string? additionalData)
    {
        var now = DateTime.Now;

        var session = new DbSession
        {
            CreatedDate = now,
            LastAccess = now,
            ClientVersion = clientVersion,
            ServerVersion = serverVersion,
            AdditionalData = additionalData,
            AuthenticationMethod = (int)AuthenticationMethod.System
        };

        Sessions.Add(session);

        this.SaveChanges();

        return session.SessionId;
    }

    /// <summary>
    /// Rebuilds a session object from its unfinished row in the session table, or returns null
    /// when the id is malformed, unknown or already finished.
    /// </summary>
    internal Selvano.ProcessAnalyzer.Common.Session.Session CreateSessionFromDatabase(InMemoryCore core, string sessionId, string userIpAddress)
    {
        if (!Guid.TryParse(sessionId, out var sessionGuid))
            return null;

        // AsNoTracking because the row is only copied into a Session object and never saved back.
        // Rows with a FinishedDate are ignored, so expired sessions cannot be revived.
        var dbSession = Sessions.AsNoTracking().FirstOrDefault(session => session.SessionId == sessionGuid && session.FinishedDate == null);
        if (dbSession == null)
            return null;

        // A row with no LastAccess gets the current time.
        return new Selvano.ProcessAnalyzer.Common.Session.Session(dbSession.UserId, dbSession.UserLogonName, sessionId, userIpAddress)
        {
            LastAccess = dbSession.LastAccess ?? DateTime.Now
        };
    }

    public static TResult OperationWrapper<TResult>(string connectionString, Func<PaContext, TResult> func, string? methodNameForLogging, int? logOnlyOperationsExceedingMs = null)
    {
        return OperationWrapper<TResult, PaContext>(() =>
        {
            return PaContext.CreateContextForConnectionString(connectionString);
        }, func, methodNameForLogging, logOnlyOperationsExceedingMs);
    }

    /// <summary>
    /// The action is adapted to a function returning 0 so it reaches the core overload.
    /// </summary>
    public static void OperationWrapper(InMemoryCore core, 
        Action<PaContext> action, 
        string? methodNameForLogging, 
        int? logOnlyOperationsExceedingMs = null)
    {
        OperationWrapper(() =>
        {
            return PaContext.CreateContextForConnectionString(core.ConnectionString);
        }, 
        dbContext =>
        {
            action(dbContext);
            return 0;
        }, 
        methodNameForLogging, logOnlyOperationsExceedingMs);
    }

    /// <summary>
    /// CallerMemberName fills methodNameForLogging with the calling member when it is omitted, so
    /// start and completion are logged by default.
    /// </summary>
    public static TResult OperationWrapper<TResult>(InMemoryCore core, Func<PaContext, TResult> func, [CallerMemberName] string? methodNameForLogging = null, int? logOnlyOperationsExceedingMs = null, int? commandTimeout = null)
    {
        return OperationWrapper(() =>
        {
            var context = PaContext.CreateContextForConnectionString(core.ConnectionString);
            // A null timeout leaves the provider's default command timeout in place.
            if (commandTimeout != null)
                context.Database.SetCommandTimeout(commandTimeout);
            return context;
        }, func, methodNameForLogging, logOnlyOperationsExceedingMs);
    }

    public static void OperationWrapper(string connectionString, Action<PaContext> action, string? methodNameForLogging, int? logOnlyOperationsExceedingMs = null)
    {
        OperationWrapper(() =>
        {
            return PaContext.CreateContextForConnectionString(connectionString);
        }, action, methodNameForLogging, logOnlyOperationsExceedingMs);
    }

    public static void OperationWrapper<TOperation>(Func<TOperation> operationConstructor, Action<TOperation> action, string? methodNameForLogging, int? logOnlyOperationsExceedingMs = null) where TOperation : IDisposable
    {
        OperationWrapper<int, TOperation>(operationConstructor, (context) =>
        {
            action(context);
            return 0;
        }, methodNameForLogging, logOnlyOperationsExceedingMs);
    }

    /// <summary>
    /// Core wrapper. It builds the operation, runs func, logs the start and completion or failure
    /// under methodNameForLogging, and always rethrows failures.
    /// </summary>
    public static TResult OperationWrapper<TResult, TOperation>(Func<TOperation> operationConstructor, Func<TOperation, TResult> func, string? methodNameForLogging, int? logOnlyOperationsExceedingMs = null) where TOperation : IDisposable
    {
        // This is the name of this wrapper, not of the caller, so methodNameForLogging is what tells
        // log entries apart.
        var functionName = MethodBase.GetCurrentMethod()!.GetMethodNameForLogging();
        // The timer starts before the context is built, so the logged elapsed time includes
        // construction.
        using var timer = new DebugTimer("", true, functionName);

        // Interruptions and OperationAborted faults are reported as "aborted", and everything else
        // as "failed". A null name shows as "<unknown>".
        void AddExceptionMessage(Exception ex, bool aborted)
        {
            ProgressHelper.AddMessage(functionName,
                $"Database query {(aborted ? "aborted" : "failed")}: '{methodNameForLogging ?? "<unknown>"}'  {timer.GetElapsedTimeString()}. {ex.Message}",
                Selvano.Utils.Log.GetExceptionSeverity(ex, false), false);
        }

        // With a threshold set, the start message is skipped and only slow runs are reported
        // below. With no name, nothing is logged on success.
        if (!String.IsNullOrEmpty(methodNameForLogging) && logOnlyOperationsExceedingMs == null)
        {
            ProgressHelper.AddMessage(functionName,
            "Database query started: '" + methodNameForLogging + "'",
            ErrorCode.Updated, true);
        }

        try
        {
            // Construction happens inside try, so a failing constructor is logged too. The using
            // disposes the context even when func throws.
            using var context = operationConstructor();
            var result = func(context);

            if (!String.IsNullOrEmpty(methodNameForLogging))
            {
                if (logOnlyOperationsExceedingMs != null)
                {
                    // Example: with a threshold of 500, a 620 ms run logs a warning and a 400 ms
                    // run logs nothing; exactly 500 ms logs nothing.
                    if (timer.DurationAsTimeSpan.TotalMilliseconds > logOnlyOperationsExceedingMs.Value)
                        ProgressHelper.AddMessage(functionName,
                            $"Database query took longer than {logOnlyOperationsExceedingMs} ms to finish: '{methodNameForLogging}' {timer.GetElapsedTimeString()}.",
                            ErrorCode.Warning, true);
                }
                else
                {
                    ProgressHelper.AddMessage(functionName,
                        $"Database query completed: '{methodNameForLogging}' {timer.GetElapsedTimeString()}.",
                        ErrorCode.Updated, true);
                }
            }

            return result;
        }
        catch (SqlException ex)
        {
            AddExceptionMessage(ex, false);

            // The helper gets the SqlException first. If it returns normally, the original is
            // rethrown with its stack intact.
            Functions.HandleWrapperSqlException(ex);
            throw;
        }
        catch (ThreadInterruptedException ex)
        {
            AddExceptionMessage(ex, true);
            throw;
        }
        catch (FaultException<OperationAborted> ex)
        {
            AddExceptionMessage(ex, true);
            throw;
        }
        catch (FaultException<UnauthorizedAccess> ex)
        {
            AddExceptionMessage(ex, false);
            throw;
        }
        catch (Exception ex)
        {
            AddExceptionMessage(ex, false);
            throw;
        }
    }

    public static TResult ExecutionStrategyWrapper<TResult>(InMemoryCore core, Func<PaContext, TResult> func, string? dbOperationName, int? logOnlyOperationsExceedingMs = null)
    {
        using var context = PaContext.CreateContextForConnectionString(core.ConnectionString);
        TResult executionResult = default!;
        // An execution strategy may run the lambda again after a transient failure, reusing this
        // same context. The returned value comes from the last run.
        context.Database.CreateExecutionStrategy().Execute(() =>
        {
            executionResult = func(context);
        });
        return executionResult;
    }

    public static void ExecutionStrategyWrapper(InMemoryCore core, Action<PaContext> action, string? dbOperationName, int? logOnlyOperationsExceedingMs = null)
    {
        // Adapts the action to the generic form by returning a dummy value.
        ExecutionStrategyWrapper<bool>(core, (context) =>
        {
            action(context);
            return true;
        }, dbOperationName, logOnlyOperationsExceedingMs);
    }

    /// <summary>
    /// Periodic update to cancel script runs without heartbeat and to expire idle or too long sessions
    /// </summary>
    public List<Tuple<Guid, int>>? PeriodicDatabaseUpdate(InMemoryCore core, int maxTimeScriptAliveWithoutHeartbeat, HashSet<long> scriptHeartbeats)
    {
        // One timestamp is used for every end time and finish date written in this pass.
        var now = DateTime.Now;

        // The message is built once and stored as AdditionalData on every canceled operation.
        var scriptFinishedMessage = Log.FieldsToString(now, "ScriptManager",
            "Script run canceled as it was no longer being processed." + Environment.NewLine, ErrorCode.Error, 0, null, false);

        // Reported heartbeats are applied before the stale-operation query below, which reads
        // LastPollingTime.
        if (scriptHeartbeats.Any())
        {
            UpdateScriptHeartbeats(scriptHeartbeats, now, this);
        }
        
        // Example: with 60 seconds allowed and now at 12:00:00, an unfinished operation last
        // polled at 11:58:30 is past the 11:59:00 threshold.
        var pollingThreshold = now.AddSeconds(-maxTimeScriptAliveWithoutHeartbeat);

        // The join keeps only stale operations that still have an open script log; an operation
        // with several open logs appears more than once, which Contains below tolerates.
        var canceledOperations = OperationStatuses
                .Where(ope => ope.EndTime == null && ope.LastPollingTime <= pollingThreshold)
                .Join(ScriptLogs
                    .Where(scl => scl.EndTime == null),
                    ope => ope.Id,
                    scl => scl.OperationId,
                    (ope, scl) => ope)
                .Select(ope => ope.Id)
                .ToList();

        if (canceledOperations.Any())
        {
            // need to extract the list into local variables so the value gets resolved at the time of the call (otherwise there is an error: https://learn.microsoft.com/en-us/ef/core/querying/how-query-works, "Capturing EF types in expression trees"

            this.Database.CreateExecutionStrategy().Execute(() =>
            {
                OperationStatuses.Where(os => canceledOperations.Contains(os.Id)).ExecuteUpdate(setters =>
                {
                    setters.SetProperty(ope => ope.EndTime, now);
                    // The Canceled flag is OR-ed into existing flags, and null flags count as 0.
                    setters.SetProperty(ope => ope.Flags, ope => (ope.Flags ?? 0) | OperationStatus.FlagsType.Canceled);
                    setters.SetProperty(ope => ope.AdditionalData, scriptFinishedMessage);
                });
            });
        }

        // Example: an idle timeout of 1800 expires sessions last accessed 30 or more minutes ago.
        // Either condition alone is enough. In SQL a null LastAccess never matches the idle test,
        // so such rows expire only by maximum duration.
        var idleThreshold = now.AddSeconds(-core.SessionIdleTimeout);
        var maxDurationThreshold = now.AddSeconds(-core.SessionMaximumDuration);

        var expiredSessions = Sessions
            .Where(ses => ses.FinishedDate == null && (ses.LastAccess <= idleThreshold || ses.CreatedDate <= maxDurationThreshold))
            .Select(ses => new
            {
                ses.Id,
                ses.SessionId,
                ses.UserId
            })
            .ToList();

        if (expiredSessions.Any())
        {
            var expiredSessionIds = expiredSessions.Select(es => es.Id).ToList();

            // Rows are closed by their internal Id rather than by SessionId.
            Sessions.Where(ses => expiredSessionIds.Contains(ses.Id)).ExecuteUpdate(setters =>
            {
                setters.SetProperty(ses => ses.FinishedDate, now);
            });
        }

        // A session with no user, such as a system session, is reported with user id 0.
        var expiredSessionIdPairs = expiredSessions.Select(es => Tuple.Create(es.SessionId, es.UserId ?? 0)).ToList();

        // Returns null rather than an empty list when no session expired, even if operations were
        // canceled above.
        if (expiredSessionIdPairs.Count <= 0)
            return null;

        var expiredSessionIdsStringList = expiredSessionIdPairs.Select(item => item.Item1.ToString()).ToList();

        Log.WriteLogEntry("The following sessions were expired: " + String.Join(", ", expiredSessionIdsStringList) + ".", ErrorCode.Information, null, "PeriodicDatabaseUpdate");

        foreach (var item in expiredSessionIdPairs)
        {
            // Writes one operation log entry per expired session, keyed by its SessionId text,
            // with start and end both set to the current time.
            WriteOperationLogEntry(item.Item1.ToString(), item.Item2, null, "PeriodicDatabaseUpdate", null, core.DatabaseVersion, DateTime.Now, DateTime.Now, "Session expired", null);
        }

        // The core is told about expired sessions only after their rows are closed and logged.
        core.OnSessionsExpired(expiredSessionIdsStringList);

        return expiredSessionIdPairs;
    }
}
