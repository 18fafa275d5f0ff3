/*
 * Authenticates client sessions, first against sessions stored in the local database and then,
 * when any remote server groups are configured, against three groups of remote authentication
 * servers (PA, MD and MEA). The three server lists are null until
 * InitializeCommonAuthenticationMechanism loads them from settings or SetPaServerGroup sets the PA
 * list, and every remote operation reads those lists. AuthenticateSession tries the local session,
 * then the PA, MD and MEA groups in that order; the first remote server that vouches for a login
 * name mapped to a database user gets a new local server session. LogOff sends a log-off to every
 * configured server, and IsSessionValidInAnyRemoteSystem asks the same groups whether a session is
 * still alive.
 */
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using static Selvano.Utils.RemoteAuthenticationTypes;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    public class RemoteAuthentication
    {
        /// <summary>
        /// Supplies the connection string, session limits, shared parameters and operation logging
        /// for every database step here.
        /// </summary>
        private SqlCore _sqlCore;
        /// <summary>
        /// Null means the list has not been loaded yet; an empty list means no servers of that kind
        /// are configured.
        /// </summary>
        private List<Uri> _serverGroupMD;
        private List<Uri> _serverGroupPA;
        private List<Uri> _serverGroupMEA;

        /// <summary>
        /// True as soon as any one of the three groups holds at least one server.
        /// </summary>
        public bool IsCommonAuthenticationMechanismEnabled => (_serverGroupPA != null && _serverGroupPA.Any())
            || (_serverGroupMD != null && _serverGroupMD.Any())
            || (_serverGroupMEA != null && _serverGroupMEA.Any());
        /// <summary>
        /// IP validation is on only while no remote server group is configured.
        /// </summary>
        public bool EnableIPValidation => !IsCommonAuthenticationMechanismEnabled;
        /// <summary>
        /// Because initialization returns early once the PA list is non-null, calling this first
        /// makes InitializeCommonAuthenticationMechanism skip loading, leaving the MD and MEA lists
        /// null.
        /// </summary>
        public void SetPaServerGroup(List<Uri> paUris) => _serverGroupPA = paUris;
        public RemoteAuthentication(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }

        public void InitializeCommonAuthenticationMechanism()
        {
            // Makes loading a one-time step: later calls, or a PA list already set through
            // SetPaServerGroup, leave the lists as they are.
            if (_serverGroupPA != null)
                return;

            try
            {
                // A missing setting is treated as an empty collection, so an absent group yields
                // an empty list rather than null; any invalid entry throws, and the exception is
                // logged and rethrown.
                _serverGroupPA = ValidateServerGroupUriStrings((Properties.Settings.Default.ServerGroupPA ?? new System.Collections.Specialized.StringCollection()).Cast<string>()).ToList();
                _serverGroupMD = ValidateServerGroupUriStrings((Properties.Settings.Default.ServerGroupMD ?? new System.Collections.Specialized.StringCollection()).Cast<string>()).ToList();
                _serverGroupMEA = ValidateServerGroupUriStrings((Properties.Settings.Default.ServerGroupMEA ?? new System.Collections.Specialized.StringCollection()).Cast<string>()).ToList();
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.AppAccess);
                throw;
            }

            // When all three lists are empty, nothing is logged and the remote mechanism stays
            // disabled.
            if (!IsCommonAuthenticationMechanismEnabled)
                return;

            Log.WriteLogEntry($"Common authentication server group initialized with the following authentication servers:", ErrorCode.AppLoad);
            _serverGroupPA.ForEach(item =>
            {
                Log.WriteLogEntry($"PA: {item}", ErrorCode.AppLoad);
            });
            _serverGroupMD.ForEach(item =>
            {
                Log.WriteLogEntry($"MD: {item}", ErrorCode.AppLoad);
            });
            _serverGroupMEA.ForEach(item =>
            {
                Log.WriteLogEntry($"MEA: {item}", ErrorCode.AppLoad);
            });
        }

        private static List<Uri> ValidateServerGroupUriStrings(IEnumerable<string> serverGroupSettingList)
        {
            List<Uri> result = new List<Uri>();
            if (serverGroupSettingList != null)
            {
                foreach (string item in serverGroupSettingList)
                {
                    if (!String.IsNullOrWhiteSpace(item))
                    {
                        Uri u;
                        if (Uri.TryCreate(item, UriKind.Absolute, out u) &&
                            (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                        {
                            if (u.ToString().EndsWith("/"))
                            {
                                string s = u.ToString();
                                result.Add(new Uri(s.Substring(0, s.Length - 1)));
                            }
                            else
                                result.Add(u);
                        }
                        else
                        {
                            var errorString = $"Invalid common authentication server group Uri in settings. Uri: '{item}'";
                            Log.WriteLogEntry(errorString, ErrorCode.AppAccess);
                            throw new ApplicationException(errorString);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks whether local session or any remote session is active.
        /// </summary>
        /// <returns>Authenticated user name and user id.</returns>
        public SessionAuthenticationResult AuthenticateSession(string sessionId, ref string serverSessionId, string ipAddress, IDictionary<string, string> parameters = null)
        {
            // Without any remote group, this method never succeeds; the local-only check is done
            // by GetSessionStatus instead.
            if (!IsCommonAuthenticationMechanismEnabled)
            {
                var msg = string.Format("Active session not found");
                throw AuthenticationFailed.Make(msg);
            }

            DateTime lastActive;
            Nullable<int> userId;
            string userName;
            // The local lookup uses serverSessionId, not sessionId; a local session with a known
            // user returns at once and leaves serverSessionId unchanged.
            if (ValidateLocalSession(serverSessionId, ipAddress, out userName, out lastActive, out userId))
            {
                if (userId.HasValue)
                    return new SessionAuthenticationResult(userName, userId.Value);

                // User authenticated, but having non-existing db user. Proceed to authenticate with remote systems..
            }

            string outServerSessionId = null;
            // Tries each server of one group in list order: {0} in the template is the server Uri,
            // {1} the escaped session id and {2} the escaped IP address. The validator returns a
            // login name or null, and only a name that ValidateLoginName maps to a user id ends
            // the loop, after a new local session is created for it.
            var authenticate = new Func<List<Uri>, Func<Uri, string, string, string>, string, SessionAuthenticationResult>(
                (serviceUris, validateFunc, uriTemplate) =>
                {
                    if (serviceUris == null)
                        return null;
                    foreach (var item in serviceUris)
                    {
                        Uri url = new Uri(string.Format(uriTemplate, item, Uri.EscapeDataString(sessionId ?? ""), Uri.EscapeDataString(ipAddress ?? "")));
                        if ((userName = validateFunc(url, sessionId, ipAddress)) != null)
                        {
                            if (_sqlCore.ValidateLoginName(userName, out userId, false))
                            {
                                if (userId.HasValue)
                                {
                                    outServerSessionId = CreateSessionForRemoteSession(userId.Value, ipAddress);
                                    return new SessionAuthenticationResult(userName, userId.Value);
                                }
                            }
                        }
                    }
                    return null;
                });

            // The ?? chain stops at the first group that authenticates, so MD is asked only when
            // PA fails and MEA only when both fail; PA servers are called through the service
            // client, so their template is just the base Uri.
            var authResult = authenticate(_serverGroupPA, RemoteValidatePASession, "{0}") ??
                authenticate(_serverGroupMD, RemoteValidateSession, "{0}/rest/authenticate/sessionstatus/{1}") ??
                authenticate(_serverGroupMEA, RemoteValidateSession, "{0}?QPRWAS&*getSessionStatus&sessionId={1}&ipAddress={2}");

            // Whenever the local check did not return, the ref value is replaced, and it becomes
            // null when no remote server accepted the session.
            serverSessionId = outServerSessionId;

            if (authResult != null)
                return authResult;

            // The failure log entry records the client session id, the replaced server session id
            // and the IP address.
            parameters = sessionId.CopyTo("sessionId", parameters.GetSafeParameters());
            parameters = serverSessionId.CopyTo("serverSessionId", parameters.GetSafeParameters());
            parameters = ipAddress.CopyTo("ipAddress", parameters.GetSafeParameters());
            _sqlCore.WriteOperationLogEntry(null, null, null, Functions.ExtractCallingMethodName(), parameters, "Session authentication failed");

            throw AuthenticationFailed.Make(string.Format("Active session not found"));
        }

        /// <summary>
        /// Checks only the local database session; any exception, including an unavailable data
        /// source, is logged and reported as an invalid session with an empty user name.
        /// </summary>
        public SessionStatusResult GetSessionStatus(string sessionId, string ipAddress, IDictionary<string, string> parameters = null)
        {
            try
            {
                string userName;
                DateTime lastActive;
                Nullable<int> userId;
                var blnResult = ValidateLocalSession(sessionId, ipAddress, out userName, out lastActive, out userId, null);

                if (blnResult)
                {
                    return new SessionStatusResult(true, userName);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.AppAccess);
                return new SessionStatusResult(false, "");
            }
            return new SessionStatusResult(false, "");
        }

        public void LogOff(string sessionId, IDictionary<string, string> parameters = null)
        {
            // No-op when no remote group is configured.
            if (!IsCommonAuthenticationMechanismEnabled)
                return;

            // A failure on one PA server is logged and does not stop log-off on the remaining
            // servers.
            if (_serverGroupPA != null)
                foreach (var item in _serverGroupPA)
                    try
                    {
                        Connection.GetServiceClient(item.ToString())
                            .LogOff(sessionId);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLogEntry($"LogOff failed for '{item}': {ex.Message}", ErrorCode.CFAS);
                    }

            // The MEA and MD helpers log their own failures and never throw, so every configured
            // server is contacted.
            if (_serverGroupMEA != null)
                foreach (var item in _serverGroupMEA)
                    LogOffMEA(item.ToString(), sessionId);

            if (_serverGroupMD != null)
                foreach (var item in _serverGroupMD)
                    LogOffMD(item.ToString(), sessionId);
        }

        /// <summary>
        /// Returns the login name only when the PA server reports the session as valid; any error
        /// is logged and yields null so the caller moves on to the next server.
        /// </summary>
        private static string RemoteValidatePASession(Uri uri, string sessionId, string ipAddress)
        {
            try
            {
                var sessionStatus = Connection.GetServiceClient(uri.ToString())
                    .GetSessionStatus(sessionId, ipAddress);
                return sessionStatus.SessionValid ? sessionStatus.LoginName : null;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry($"RemoteValidateSession failed for '{uri}': {ex}", ErrorCode.CFAS);
                return null;
            }
        }
        /// <summary>
        /// Sends a GET to the MD or MEA status Uri and reads the JSON body as a
        /// SessionStatusResult; a non-success status or an exception makes the helper return null,
        /// which counts as an invalid session.
        /// </summary>
        private static string RemoteValidateSession(Uri uri, string sessionId, string ipAddress)
        {
            return SendGetRequestToRemoteServer(uri.ToString(), $"validating session (id:{sessionId})", response =>
            {
                var readStreamTask = response.Content.ReadAsStreamAsync();
                // Waits for the body in one-second slices and calls CheckOperationAborted between
                // them.
                while (!readStreamTask.Wait(1000))
                    ProgressHelper.CheckOperationAborted();

                var result = (SessionStatusResult)new DataContractJsonSerializer(typeof(SessionStatusResult)).ReadObject(readStreamTask.Result);
                if (result.SessionValid)
                    return result.LoginName;
                else
                    return null as string;
            });
        }

        private static void LogOffMD(string url, string sessionId)
        {
            // Posts to the logout endpoint with the session id in the etoken header and no form
            // parameters.
            SendPostRequestToMD($"{url}/rest/authenticate/logout", sessionId, $"logging off session (id:{sessionId})");
        }
        private static void LogOffMEA(string url, string sessionId)
        {
            // The session id is escaped into the query string; the response is ignored.
            SendGetRequestToMEA($"{url}?QPRWAS&*logOut&sessionId={Uri.EscapeDataString(sessionId ?? "")}", $"logging off session (id:{sessionId})", response =>
            {
                /* No notable response for logging off from MEA */
            });
        }

        #region remote server request helpers
        /// <summary>
        /// Adapts an action to the generic helper by returning true; that result is discarded.
        /// </summary>
        private static void SendGetRequestToMEA(string url, string functionDescription, Action<HttpResponseMessage> action)
        {
            SendGetRequestToRemoteServer(url, functionDescription, resp =>
            {
                action(resp);
                return true;
            });
        }

        /// <summary>
        /// Creates and disposes its own HttpClient per call and runs func while the response is
        /// still undisposed. A non-success status or any exception is logged and the method returns
        /// default(T), null for reference types, instead of throwing.
        /// </summary>
        private static T SendGetRequestToRemoteServer<T>(string url, string functionDescription, Func<HttpResponseMessage, T> func)
        {
            try
            {
                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(handler))
                    {
                        Uri requestAddress = new Uri(url);
                        // TimeSpan(long) counts ticks: 10000 * 60 * 60 = 36,000,000 ticks, with
                        // 10,000 ticks per millisecond, gives a 3.6 second timeout.
                        client.Timeout = new TimeSpan(10000 * 60 * 60);
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "*/*");
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip, deflate");

                        var sendRequestTask = client.GetAsync(requestAddress);
                        // Polls the pending request every second so CheckOperationAborted can run
                        // while it waits.
                        while (!sendRequestTask.Wait(1000))
                            ProgressHelper.CheckOperationAborted();
                        var response = sendRequestTask.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            return func(response);
                        }
                        else
                        {
                            Log.WriteLogEntry($"Error (code:{response.StatusCode}) {functionDescription} in remote server: {url}", ErrorCode.WS_ReadTimeout);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.WS_ReadTimeout);
            }
            return default;
        }

        /// <summary>
        /// Posts form-encoded parameters with the session id in an etoken header; success returns
        /// quietly and every failure is only logged, so callers never see an exception.
        /// </summary>
        private static void SendPostRequestToMD(string url, string sessionId, string functionDescription, IDictionary<string, string> parameters = null)
        {
            try
            {
                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(handler))
                    {
                        Uri requestAddress = new Uri(url);
                        client.Timeout = new TimeSpan(10000 * 60 * 60);
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "*/*");
                        client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip, deflate");
                        client.DefaultRequestHeaders.TryAddWithoutValidation("etoken", sessionId);

                        FormUrlEncodedContent formContent = new FormUrlEncodedContent(parameters.GetSafeParameters());

                        var sendRequestTask = client.PostAsync(requestAddress, formContent);
                        while (!sendRequestTask.Wait(1000))
                            ProgressHelper.CheckOperationAborted();
                        var response = sendRequestTask.Result;
                        if (response.IsSuccessStatusCode)
                        {
                            return;
                        }
                        else
                        {
                            Log.WriteLogEntry($"Error (code:{response.StatusCode}) {functionDescription} in remote server: {url}", ErrorCode.WS_ReadTimeout);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.WS_ReadTimeout);
            }
        }
        #endregion

        /// <summary>
        /// Create session in server for remote session.
        /// </summary>
        /// <returns>New serverSession id.</returns>
        private string CreateSessionForRemoteSession(int userId, string ipAddress)
        {
            // Copies the shared SqlCore parameters so the entries added below go only to this new
            // session.
            var parameters = new Dictionary<string, string>(_sqlCore.Parameters);
            Utils.AddClientEnvironmentParameters(parameters);
            parameters["ServerVersion"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            parameters["ClientIPAddress"] = ipAddress;

            string newSessionId;
            using (var conn = Functions.CreateSqlConnection(_sqlCore.ConnectionString, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                conn.Open();
                // CreateSession supplies the new server session id, which AuthenticateSession
                // passes back to its caller.
                _sqlCore.CreateSession(conn, userId, out newSessionId, parameters);
            }
            return newSessionId;
        }

        #region local (server) session queries

        /// <summary>
        /// Outputs are set before any early return: an empty name, a null user id and
        /// DateTime.MinValue.
        /// </summary>
        private bool ValidateLocalSession(string sessionId, string ipAddress, out string userName, out DateTime lastActive, out Nullable<int> userId, IDictionary<string, string> parameters = null)
        {
            userName = "";
            userId = null;
            lastActive = new DateTime();
            // A null, empty or non-GUID id returns false without touching the database or writing
            // a log entry.
            if (String.IsNullOrEmpty(sessionId))
                return false;

            Guid sessionGuid;
            if (!Guid.TryParse(sessionId, out sessionGuid))
                return false;

            // writeLogEntry
            parameters = ipAddress.CopyTo("remoteIp", parameters.GetSafeParameters());
            // The operation is logged before the availability check, so an attempt is recorded
            // even when the database is disconnected and DataSourceUnavailable is thrown.
            _sqlCore.WriteOperationLogEntry(sessionId, null, null, Functions.ExtractCallingMethodName(), parameters);
            if (_sqlCore.DatabaseAvailabilityMode == DatabaseAvailabilityMode.Disconnected)
                throw DataSourceUnavailable.Make();

            bool result;
            using (var conn = Functions.CreateSqlConnection(_sqlCore.ConnectionString, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                conn.Open();
                // Validity depends on the session's idle timeout and maximum duration as
                // configured in SqlCore.
                result = SqlUtils.ValidateLocalSession(conn, sessionGuid, _sqlCore.SessionIdleTimeout, _sqlCore.SessionMaximumDuration, out userName, out lastActive, out userId);
            }
            return result;
        }

        /// <summary>
        /// Translates a local server session id to the interface session id stored for it and asks
        /// each remote group whether that session is alive. Unlike AuthenticateSession, it maps no
        /// user and creates no session.
        /// </summary>
        public bool IsSessionValidInAnyRemoteSystem(string serverSessionId, string ipAddress)
        {
            // If no common authentication mechanism, always return false (checking is disabled).
            if (!IsCommonAuthenticationMechanismEnabled)
                return false;

            var informationSchemeSessionId = SqlDatabaseOperation.GetInterfaceSessionIdForServerSessionId(_sqlCore.ConnectionString, serverSessionId);
            // With no stored interface session id there is nothing to ask the remote servers, so
            // the result is false.
            if (informationSchemeSessionId == null)
                return false;

            var testSystems = new Func<List<Uri>, Func<Uri, string, string, bool>, string, bool>(
                (serviceUrls, validateFunc, uriTemplate) =>
                {
                    if (serviceUrls == null)
                        return false;
                    foreach (var item in serviceUrls)
                    {
                        Uri url = new Uri(string.Format(uriTemplate, item, Uri.EscapeDataString(informationSchemeSessionId), Uri.EscapeDataString(ipAddress ?? "")));
                        if (validateFunc(url, informationSchemeSessionId, ipAddress))
                        {
                            return true;
                        }
                    }
                    return false;
                });

            // Uses the same templates and group order as AuthenticateSession; || stops at the
            // first server that reports the session as valid.
            return testSystems(_serverGroupPA, RemoteValidateExpiredSessionUsingPA, "{0}")
                || testSystems(_serverGroupMD, RemoteValidateExpiredSession(RemoteValidateSession), "{0}/rest/authenticate/sessionstatus/{1}")
                || testSystems(_serverGroupMEA, RemoteValidateExpiredSession(RemoteValidateSession), "{0}?QPRWAS&*getSessionStatus&sessionId={1}&ipAddress={2}");
        }

        /// <summary>
        /// Returns only the PA server's valid flag; any exception is logged and treated as an
        /// invalid session.
        /// </summary>
        private bool RemoteValidateExpiredSessionUsingPA(Uri uri, string sessionId, string ipAddress)
        {
            try
            {
                return Connection.GetServiceClient(uri.ToString())
                    .GetSessionStatus(sessionId, ipAddress).SessionValid;
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry($"RemoteValidateExpiredSessionUsingPA failed for '{uri}': {ex}", ErrorCode.CFAS);
                return false;
            }
        }

        /// <summary>
        /// Wraps a name-returning validator into a yes/no check: a non-null name counts as valid
        /// and is logged with the session id, IP address and server.
        /// </summary>
        private Func<Uri, string, string, bool> RemoteValidateExpiredSession(Func<Uri, string, string, string> validatorFunc)
        {
            return (uri, sessionId, ipAddress) =>
            {
                var userName = validatorFunc(uri, sessionId, ipAddress);
                bool result = userName != null;
                if (result)
                    Log.WriteLogEntry($"Valid session (id:{sessionId}, ipAddress:{ipAddress}) found in remote server: {uri}", ErrorCode.CFAS);
                return result;
            };
        }
        #endregion
    }
}
