using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Session;
/// <summary>
/// ServiceSessionManager handles multi-threading and multi-session related issues in a multi-session server and serivice environment.
/// It is used for required for all user sessions of a multi-user service or if multiple sessions are used in the desktop environment via SimulationCore.
/// The purpose of ServiceSessionManager is to serves as a single database and permissions manager for all of the sessions.
/// It caches all the sessions in memory so that NO SESSION NOR PERMISSION OBJECTS ARE CACHED IN
/// SESSION OBJECTS (in-memory core, models,…) but only recreated upon each operation.
/// Incoming sessions are only validated and cached once: first time when the session id is provided from the client. These validations are
/// stored in memory as dictionary where the session id serves as a lookup key.
/// </summary>
public class ServiceSessionManager : MultiThreadedSessionManager, ISessionManager
{
    /// <summary>
    /// Active sessions since the service has been started
    /// </summary>
    private ConcurrentDictionary<string, Lazy<Session>> _openSessions = new();

    public ServiceSessionManager(ICoreInterface core = null) : base(core)
    {
    }

    public Session CreateSession(int userId, string logOnName, string sessionId, string userIpAddress)
    {
        // CreateSessionObject also sets the calling thread's session.
        var session = CreateSessionObject(userId, logOnName, sessionId, userIpAddress);
        // Any cached entry for this id is overwritten, so a later ValidateSession returns this
        // object and does not reload it from the database.
        _openSessions[sessionId] = new Lazy<Session>(() => session);

        return session;
    }


    public Session ValidateSession(string sessionId, string userIpAddress)
    {
        // Null or empty ids are rejected before the cache is touched, because a
        // ConcurrentDictionary key cannot be null.
        if (String.IsNullOrEmpty(sessionId))
        {
            throw InvalidSession.Make();
        }


        // GetOrAdd may run the factory more than once when threads race, but only one Lazy is
        // stored, so the database is read at most once per id. A null result or an exception
        // removes that entry again, so the next call reloads from the database.
        var sessionLazy = _openSessions.GetOrAdd(sessionId, (string sesId) =>
                {
                    return new Lazy<Session>(() =>
                        {
                            return PaContext.OperationWrapper((InMemoryCore)Core, dbContext =>
                            {
                                // The IP address used is the one from the first validation of this
                                // id; later calls that hit the cache do not check their own
                                // address here.
                                return dbContext.CreateSessionFromDatabase((InMemoryCore)Core, sesId, userIpAddress);
                            }, "ValidateSession '" + sessionId + "'");
                        }
                    );
                }
            );
        Session session = null;
        try
        {
            session = sessionLazy.Value;
        }
        finally
        {
            if (session == null)
            {
                ((ICollection<KeyValuePair<string, Lazy<Session>>>)_openSessions).Remove(new KeyValuePair<string, Lazy<Session>>(sessionId, sessionLazy));
            }
        }
        // When the load returns null, the thread's session is not changed and an InvalidSession
        // exception is thrown.
        ThreadSession = session ?? throw InvalidSession.Make();
        return session;
    }

    public override void OnSessionsFinished(IEnumerable<string> sessionIds)
    {
        foreach (var sessionId in sessionIds)
        {
            // Ids that are not in the cache are ignored. Once an id is removed, the next
            // ValidateSession for it loads the session from the database again.
            _openSessions.TryRemove(sessionId, out var sessionLazy);
        }
    }

    public override void LogOff(string sessionId, string userIpAddress, Session builtInSession = null, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
    {
        // A built-in session is used as given. Any other case goes through ValidateSession, which
        // throws on an unknown or empty id and also sets the thread's session.
        var session = builtInSession is { IsBuiltInSession: true } ? builtInSession : ValidateSession(sessionId, userIpAddress);
        if (session != null)
        {
            DeleteSessionObject(session);
            if (!session.IsBuiltInSession)
            {
                // Built-in sessions have no user, so no operation log entry is written for them.
                Core.WriteOperationLogEntry(session.Id, session.UserId, null, caller);
            }

        }

        // The session's own id is preferred over the id passed in, because a built-in session may
        // arrive with no id from the caller.
        base.LogOff(session?.Id ?? sessionId, userIpAddress, builtInSession,"LogOff");
        if (session?.IsBuiltInSession == false)
        {
            // Only non-built-in sessions are removed from the cache. The removal runs after
            // base.LogOff so the session stays cached while the base class ends it.
            OnSessionsFinished(new[] { sessionId });
        }

    }

    public Session GetPrimarySession(string connectionString)
    {
        return PaContext.OperationWrapper((InMemoryCore)Core, dbContext =>
        {
            // Always reads from the database and bypasses the cache. The connectionString argument
            // is not used here, and the thread's current session must already be set.
            return dbContext.CreateSessionFromDatabase((InMemoryCore)Core, this.CurrentSessionId, this.CurrentUserIpAddress);
        }, "GetPrimarySession");

    }

    public override void ClearCache()
    {
        // Swaps in a new dictionary rather than clearing the old one; calls already running
        // against the old dictionary finish on it, and later validations reload from the database.
        _openSessions = new ConcurrentDictionary<string, Lazy<Session>>();
    }

}
