/*
 * Keeps one session for the whole process in the public SingletonSession field rather than one per
 * request. GetCurrentSession and SetCurrentSession read and write that field.
 * InitializeSessionManager fills it, either by logging on with the LogOnName and Password
 * parameters or by building a session for a user id already given. CreateSessionObject records the
 * log-on name in ProgressHelper.PrimaryUserName before the base class builds the session.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;


namespace Selvano.ProcessAnalyzer.Common.Session
{
    public class SingletonSessionManager : SessionManager, ISessionManager
    {
        /// <summary>
        /// Set to null when log-on leaves the user id at 0.
        /// </summary>
        public Session SingletonSession;

        public SingletonSessionManager() : base(null)
        {
        }

        public override Session GetCurrentSession()
        {
            return SingletonSession;
        }


        protected Session CreateSession(int userId, string logOnName)
        {
            throw new NotImplementedException();
        }

        public Session ValidateSession(string sessionId, string userIpAddress)
        {
            throw new NotImplementedException();
        }

        public Session CreateSession(int userId, string logOnName, string sessionId, string userIpAddress)
        {
            throw new NotImplementedException();
        }
        public Session Authenticate(string logOnName, string password, out bool isInActive, out int? userId, out string message, 
            IDictionary<string, string> parameters)
        {
            throw new NotImplementedException();
        }

        public override void SetCurrentSession(Session session)
        {
            SingletonSession = session;

        }

        public override Session CreateSessionObject(int userId, string logOnName, string sessionId, string userIpAddress)
        {
            ProgressHelper.PrimaryUserName = logOnName;
            return base.CreateSessionObject(userId, logOnName, sessionId, userIpAddress);
        }


        /// <param name="errorString">When authentication failed, errorString contains the failure reason.</param>
        public override bool InitializeSessionManager(ICoreInterface core, int? userId, string sessionId, string userIpAddress, out string errorString)
        {
            // The base call runs first, and its result is returned when a user id is given; on the
            // log-on path, the password check replaces it.
            var success = base.InitializeSessionManager(core, userId, sessionId, userIpAddress, out errorString);

            var correspondingRxMethod = MethodBase.GetCurrentMethod().GetMethodNameForLogging();

            // A user id of 0 means nobody is identified yet, so the credentials in core.Parameters
            // are checked.
            if (userId == 0)
            {
                var data = GetAdditionalData(core.Parameters, false);

                errorString = "";
                // In maintenance mode, or when the ForgotPassword parameter is true, the request
                // is logged with no user and no session is created. Maintenance then throws
                // DataSourceUnavailable, while ForgotPassword returns true.
                if (core.DatabaseAvailabilityMode == DatabaseAvailabilityMode.Maintenance
                    || Functions.GetParameterValue(data, "ForgotPassword", false, true))
                {
                    core.WriteOperationLogEntry(userId: null, correspondingRxMethod: correspondingRxMethod, requestObjects: data);
                    if (core.DatabaseAvailabilityMode == DatabaseAvailabilityMode.Maintenance)
                        throw DataSourceUnavailable.Make();
                    return true;
                }

                data["AdditionalData"] = Utils.GetAdditionalDataString(data);
                var logOnName = core.Parameters["LogOnName"];

                // ValidateLogOnPassword overwrites userId and sessionId with the values used below
                // to build the session.
                success = Core.ValidateLogOnPassword(logOnName, core.Parameters["Password"], out _, out userId, out sessionId, data);

                if (!success)
                {
                    core.WriteOperationLogEntry(userId: null, 
                        correspondingRxMethod: correspondingRxMethod,
                        requestObjects: data,
                        responseObjects: "Authentication failed");
                    errorString = "Authentication failed.";
                }

                // A failed log-on that leaves userId at 0 clears the singleton session; otherwise
                // a session is built from the returned id.
                SingletonSession = userId == 0 ? null : 
                    CreateSessionObject(userId ?? 0, logOnName, sessionId, userIpAddress);
                // The log-on entry is written only when the base reports a nonzero current user.
                if (CurrentUserId != 0)
                    core.WriteOperationLogEntry(sessionId: CurrentSessionId, userId: CurrentUserId,
                        correspondingRxMethod: correspondingRxMethod, requestObjects: data);
            }
            else
            {
                // A null userId does not equal 0, so it still gets a session, built with user id
                // 0.
                SingletonSession = userId == 0 ? null :
                    CreateSessionObject(userId ?? 0, core.Parameters["LogOnName"], sessionId, userIpAddress);
            }

            return success;
        }

        public Session GetPrimarySession(string connectionString)
        {
            return CurrentSession;
        }

        public void SetSessionForChildThread(Session session)
        {
        }
    }
}
