/*
 * Detects whether SQL Server Express LocalDB version 13.0 is installed. If it is, the code
 * creates, starts, fills and deletes two LocalDB instances: one holds the main analyzer database
 * and one holds the sandbox (ETL) database. InitializeStandaloneDatabase is the main entry point.
 * It lists the existing instances and sets up the sandbox instance first, so that its pipe name
 * can be written into the main database's sandbox connection string. It can attach files copied
 * from a previous database, then writes the final connection string back into the caller's
 * parameter dictionary. Availability is cached in a static field after the first check, and on
 * failure the instances that did not exist before the call are deleted again.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlLocalDb;
using System.IO;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// All members are static and share the one LocalDB API wrapper and the cached availability
    /// flag, so every method works against the same machine-wide set of LocalDB instances.
    /// </summary>
    public static class StandaloneUtils
    {
        /// <summary>
        /// The same version string is used for two things: new instances are created with it, and
        /// the installed version list must contain it exactly. The log texts in
        /// IsSupportedLocalDbInstalled repeat this version by hand, so they must be updated
        /// together with it.
        /// </summary>
        private const string SupportedSqlLocalDbVersion = "13.0";

        /// <summary>
        /// One wrapper instance serves every create, start, stop, delete and list call in this
        /// class.
        /// </summary>
        private static readonly ISqlLocalDbApi LocalDbWrapper = new SqlLocalDbApiWrapper();

        /// <summary>
        /// Null means the check has not run yet; after the first call of IsStandaloneAvailable it
        /// holds the result for the rest of the process.
        /// </summary>
        private static bool? _standaloneAvailable;

        /// <summary>
        /// Only the first call touches LocalDB. Later calls return the cached value, so installing
        /// LocalDB while the process runs is not noticed.
        /// </summary>
        public static bool IsStandaloneAvailable()
        {
            if (_standaloneAvailable.HasValue)
                return _standaloneAvailable.Value;

            // The helper also assigns this field on its own success path; this assignment then
            // stores its return value, which covers the false results as well.
            _standaloneAvailable = IsSupportedLocalDbInstalled();

            return _standaloneAvailable.GetValueOrDefault();
        }

        /// <summary>
        /// Checks if the supported LocalDb is available
        /// </summary>
        /// <returns>True if it is</returns>
        private static bool IsSupportedLocalDbInstalled()
        {
            // Any exception from the install check or the version query is caught below and turned
            // into a logged false, so availability detection does not throw.
            try
            {
                // First, check if LocalDb installation is found from the registry
                if (!LocalDbWrapper.IsLocalDBInstalled())
                {
                    // If no Local DB installation is found, print out message and disable standalone functionality

                    Log.WriteLogEntry("Microsoft (R) SQL Server Express LocalDB is not installed. Xpress product disabled.",
                        ErrorCode.RecoverableError);

                    // Standalone PA can't be run in this environment
                    return false; // <========== no LocalDB found
                }

                // Now, that we know a Local DB installation is found, lets check which versions are installed
                var versions = LocalDbWrapper.Versions.ToList();

                // Select the supported version
                _standaloneAvailable =
                    versions.Any(item => item == SupportedSqlLocalDbVersion);

                // The match is an exact string comparison against the listed versions. For
                // example, a list of "11.0" and "13.0" gives true, while a list holding only
                // "13.1" gives false.
                if (_standaloneAvailable == true)
                {
                    Log.WriteLogEntry(
                        "Microsoft (R) SQL Server Express LocalDB (v13.0) found in this computer",
                        ErrorCode.StandaloneFound);

                    return true; // <============ success
                }

                // Inform that supported version is not installed
                Log.WriteLogEntry("The supported version of Microsoft (R) SQL Server Express LocalDB (v13.0) is not installed in this computer Xpress product disabled.",
                    ErrorCode.RecoverableError);
            }
            catch (Exception ex)
            {
                var errorText = "Microsoft (R) SQL Server Express LocalDB is not available: " + ex.Message + ".";
                // The inner exception, if any, is written on a second line after the wrapped
                // message.
                Log.WriteLogEntry(String.Format("{0}\r\n{1}", errorText, ex.InnerException), ErrorCode.RecoverableError);
            }

            // Reached both when the supported version is missing and when the check threw.
            return false;
        }

        /// <summary>
        /// Initialize new database instance.
        /// </summary>
        /// <param name="databaseName">Database name.</param>
        /// <param name="databaseSetupScript">Sql that creates db tables and its sample data.</param>
        /// <param name="pipeName">Instance pipe name.</param>
        /// <param name="databaseFileName">Database file name.</param>
        /// <param name="oldDatabaseCopied">If the previous database files are copied to the new database path, then this is true.</param>
        /// <returns>Database file name (is extended with unique name)</returns>
        private static string InitializeInstance(string databaseName, bool sandboxDatabase, string databaseSetupScript, string pipeName, string databaseFileName = "", bool oldDatabaseCopied = false)
        {
            // This connection has no database in it; it is used only to test whether the database
            // exists and to run CREATE DATABASE on the instance.
            string connectionString = string.Format("Server={0};Integrated Security=true;", pipeName);

            if (SqlUtils.CheckIfDatabaseExists(connectionString, databaseName))
            {
                Log.WriteLogEntry("Xpress database " + databaseName + " found.", ErrorCode.DebugInfo);
                // Null tells the caller nothing was created. InitializeStandaloneDatabaseInstance
                // turns it into an empty file name, and no setup script or reset runs.
                return null; // database already exists
            }

            string dbFile;
            string createByScript;

            // When files were copied from a previous version, the given path is attached as it is
            // instead of a new file name being generated.
            if (oldDatabaseCopied)
            {
                dbFile = databaseFileName;
                Log.WriteLogEntry("Initializing Xpress database " + databaseName
                    + " using previous database files." + "  Database file: " + dbFile, ErrorCode.DebugInfo);
            }
            else
            {
                var dbRootDirectory = GetDatabaseFilePathRoot();
                // The file body differs for the sandbox and main databases. NewDatabaseFileName
                // adds a numeric suffix when a file of that name already exists in the root
                // folder.
                dbFile = NewDatabaseFileName(sandboxDatabase ? EtlDatabaseFileNameBody : PaDatabaseFileNameBody, dbRootDirectory);
                Log.WriteLogEntry("Initializing Xpress database " + databaseName + ". Database file: " + dbFile, ErrorCode.DebugInfo);
            }

            // Builds CREATE DATABASE name ON (name=logical, filename=path), adding FOR ATTACH for
            // copied files. Attaching uses the previous-version logical name; otherwise the
            // logical name equals the database name. Single quotes in the path are doubled, so a
            // folder such as O'Hara stays a valid SQL literal.
            createByScript = String.Format(
            @"
CREATE DATABASE {0} ON (name='{1}', filename='{2}') {3};
GO;", databaseName, oldDatabaseCopied ? PreviousVersionPaDatabase : databaseName, dbFile?.Replace("'", "''"), oldDatabaseCopied ? "FOR ATTACH" : "");

            // The setup script is used as a format string with {0} replaced by the database name,
            // so any literal braces in it would have to be doubled. In the calls in this class it
            // is empty, so only the CREATE statement runs.
            SqlUtils.RunSqlScript(connectionString,
                createByScript + String.Format(databaseSetupScript, databaseName),
                false, false, "RUN SQL: Configure standalone PA database");

            // Only a newly created main database goes through SqlCore.ResetDatabase, with a
            // connection string that names the database. Sandbox databases and attached copies
            // keep their content.
            if (!sandboxDatabase && !oldDatabaseCopied)
            {
                var connectionString2 = string.Format("Server={0};DataBase={1};Integrated Security=true;",
                    pipeName,
                    databaseName);

                SqlCore.ResetDatabase(connectionString2, true);
            }

            // The data file path, either newly generated or the attached copy.
            return dbFile;
        }


        /// <summary>
        /// Initialize new instance if standalone database run enviorment: ETL, PA.
        /// </summary>
        /// <param name="instanceName">Instance name identifying the database -> database of older version can be used.</param>
        /// <param name="databaseName">Database name identifying the database -> database of older version can be used.</param>
        /// <param name="prettyName">Just a text for logging purposes.</param>
        /// <param name="instanceExists">If instance already exists, no new instance is created.</param>
        /// <param name="sandboxDatabase">boolean flag indicating PA database or ETL database</param>
        /// <param name="databaseSetupScript">Sql that creates db tables and its sample data.</param>
        /// <param name="databaseFileName">Database file name.</param>
        /// <param name="sandboxPipeName">Pipe name for sanbox database</param>
        /// <returns>Instance pipe name.</returns>
        private static string InitializeStandaloneDatabaseInstance(string instanceName, string databaseName, string prettyName, bool instanceExists, bool sandboxDatabase, string databaseSetupScript, ref string databaseFileName, string sandboxPipeName = null, bool oldDatabaseCopied = false)
        {
            // Steps run in a fixed order: create the instance if it is missing, start it to get
            // its pipe name, create the database on that pipe, and then, for the main database
            // only, repoint its stored sandbox connection string. Instance creation failures are
            // rethrown as ApplicationException carrying only the original message.
            Log.WriteLogEntry("Initialize LocalDB instance '" + instanceName + "'.", ErrorCode.Info);

            // Create LocalDB database instance when instance file doesn't exist
            if (!instanceExists)
            {
                try
                {
                    Log.WriteLogEntry("Create LocalDB instance '" + instanceName + "'.", ErrorCode.Info);
                    LocalDbWrapper.CreateInstance(instanceName, SupportedSqlLocalDbVersion);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Error creating " + prettyName + ":" + Environment.NewLine + ex.Message);
                }
            }

            // Start LocalDB instance
            string instancePipeName = GetInstancePipeName(instanceName, prettyName);

            // first check if database exists
            databaseFileName = InitializeInstance(databaseName, sandboxDatabase, databaseSetupScript, instancePipeName, databaseFileName, oldDatabaseCopied) ?? "";
            // Logs an empty name when the database already existed.
            Log.WriteLogEntry("LocalDB instance database file '" + databaseFileName + "'.", ErrorCode.Info);

            // A sandbox database needs no further setup, so its pipe is returned before the
            // sandbox connection string is touched.
            if (sandboxDatabase)
                return instancePipeName;

            // Update sandbox connection string to local
            string conn = string.Format("Server={0};DataBase={1};Integrated Security=true;",
                instancePipeName,
                databaseName);

            // The sandbox connection string is repointed to the LocalDB ETL instance when it is
            // missing or a LocalDB one; a custom one is left as configured.
            var current = SqlUtils.GetConnectionStringType(SqlUtils.GetSandboxConnectionString(conn));
            // GetSandboxConnectionString reads the sandbox setting stored in the main database
            // reached through conn, and the type decides whether it is replaced.
            switch (current)
            {
                case SqlUtils.ConnectionStringType.Missing:
                case SqlUtils.ConnectionStringType.LocalDb:
                    Log.WriteLogEntry("Sandbox connection string updated to LocalDB ETL instance.", ErrorCode.Info);
                    // The new value points at the sandbox instance pipe passed in by the caller,
                    // together with the sandbox database name.
                    SqlUtils.SetSandboxConnectionString(
                        conn,
                        String.Format("Server={0};DataBase={1};Integrated Security=true;",
                            sandboxPipeName,
                            EtlDatabaseName));
                    break;
                // A custom sandbox connection string is kept unchanged.
                case SqlUtils.ConnectionStringType.Custom:
                    break;
            }

            return instancePipeName;
        }

        /// <summary>
        /// Starts the instance to reach it. Returns null when the database does not exist on it.
        /// Otherwise returns the path of the first row data file, plus its size: size is counted in
        /// 8 KB pages, so 8 * size gives kilobytes. If the query returns no row, the result is an
        /// empty string with size 0.
        /// </summary>
        private static string GetStandaloneDatabaseFile(string instanceName, string databaseName, string prettyName, out long dbFileSize)
        {
            string instancePipeName = GetInstancePipeName(instanceName, prettyName);
            dbFileSize = 0;
            string connectionString = string.Format("Server={0};Integrated Security=true;", instancePipeName);

            // first check if database exists
            if (!SqlUtils.CheckIfDatabaseExists(connectionString, databaseName))
                return null;

            Log.WriteLogEntry("Retrive previous version Xpress database '" + databaseName + "' filename from LocalDB instance '" + instanceName + "'.", ErrorCode.DebugInfo);
            string databaseFileName = "";
            long _dbFileSize = 0;

            // The database name is joined into a three-part sys.database_files name, so it must be
            // a valid identifier as written. File type 0 selects row data files, not log files.
            SqlDatabaseOperation.OperationWrapper(connectionString,
                        false,
                        (SqlDatabaseOperation operation) =>
                        {
                            using (var rdr = operation.CreateCommand(
@"SELECT  df.physical_name, 8 * size
FROM " + databaseName + @".sys.database_files df
WHERE df.[type] = 0
").ExecuteStackReader())
                            {
                                if (rdr.Read())
                                {
                                    // The Def readers return the given defaults when the column
                                    // value is missing.
                                    databaseFileName = rdr.GetStringDef("");
                                    _dbFileSize = rdr.GetInt32Def(0);
                                }
                            }
                        }, "GetStandaloneDatabaseFile");

            // The size is gathered in a local variable because an out parameter cannot be captured
            // inside the lambda, and it is copied out afterwards.
            dbFileSize = _dbFileSize;
            return databaseFileName;
        }



        /// <summary>
        /// The pipe name comes from starting the instance, so every caller that needs a pipe also
        /// starts the instance. Failures are rethrown with the readable instance label.
        /// </summary>
        private static string GetInstancePipeName(string instanceName, string prettyName)
        {
            try
            {
                return LocalDbWrapper.StartInstance(instanceName);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error starting " + prettyName + ":" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Uses the configured LocalDbPath when it is not blank, else a Database folder under the
        /// local application root. CreateDirectory makes sure the folder exists and does nothing
        /// when it already does.
        /// </summary>
        private static string GetDatabaseFilePathRoot()
        {
            var path = String.IsNullOrWhiteSpace(Settings.Default.LocalDbPath) ? Utils.GetLocalApplicationRootDirectory() + @"Database" : Settings.Default.LocalDbPath;
            Directory.CreateDirectory(path);

            return path;
        }

        /// <summary>
        /// Stops the instance, waiting up to 30 seconds, and then deletes it. Each failure is
        /// logged and kept; a delete error wraps any earlier stop error as its inner exception.
        /// Errors are returned, not thrown, except from the file deletions at the end, which are
        /// not caught.
        /// </summary>
        private static Exception DeleteDatabaseInstance(string instanceName, string databaseFileName = null)
        {
            Log.WriteLogEntry("Deleting LocalDB database instance: " + instanceName, ErrorCode.DebugInfo);

            Exception error = null;

            // Stop LocalDB database instance
            try
            {
                LocalDbWrapper.StopInstance(instanceName, new TimeSpan(0, 0, 30));
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.RecoverableError);
                error = new ApplicationException("Error stopping instance " + instanceName + ":" + Environment.NewLine + ex.Message);
            }

            // Delete database instance
            try
            {
                LocalDbWrapper.DeleteInstance(instanceName);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.RecoverableError);
                error = new ApplicationException("Error deleting instance " + instanceName + ":" + Environment.NewLine + ex.Message, error);
            }

            if (string.IsNullOrEmpty(databaseFileName))
                return error;

            // The log file name is derived from the data file; for example, C:\Db\Base_2.mdf gives
            // C:\Db\Base_2_log.ldf.
            var dbLogFile = Path.GetDirectoryName(databaseFileName) + "\\" + Path.GetFileNameWithoutExtension(databaseFileName) + "_log.ldf";

            Log.WriteLogEntry("Deleting LocalDB database file: '" + databaseFileName + "' and logfile: '" + dbLogFile + "'.", ErrorCode.DebugInfo);

            // File.Delete does not throw when the file is missing, so an instance without files
            // can still be cleaned up.
            File.Delete(databaseFileName);
            File.Delete(dbLogFile);

            return error;
        }

        /// <summary>
        /// A given paVersion replaces the main instance name that is looked for. The sandbox check
        /// always uses the current sandbox instance name. Query failures become
        /// ApplicationException.
        /// </summary>
        private static void CheckExistingInstances(out bool paExists, out bool etlExists, string paVersion = null)
        {

            try
            {
                IList<string> instances = LocalDbWrapper.GetInstanceNames();

                etlExists = instances.Contains(EtlDatabaseInstance);
                paExists = instances.Contains(paVersion ?? PaDatabaseInstance);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error querying localdb instances: " + ex.Message);
            }
        }

        /// <summary>
        /// The main instance names come from settings, while the sandbox names below are fixed.
        /// </summary>
        private static string PaDatabaseInstance => Settings.Default.PaLocalDbInstanceName;

        private static string PreviousPaDatabaseInstance => Settings.Default.PreviousPaLocalDbInstanceName;

        private static string EtlDatabaseInstance => "SELVANO_ProcessAnalyzer_2016_6_ETL";

        private static string PreviousEltDatabaseInstance => "SELVANO_ProcessAnalyzer_ETL";

        /// <summary>
        /// The database name follows the major part of the current internal version, while the main
        /// file name body below stays fixed.
        /// </summary>
        private static string PaDatabaseName => $"SELVANO_ProcessAnalyzer_{VersionMapping.GetCurrentInternalVersionNumber().Major}";

        /// <summary>
        /// Filename it is extended with unique string if necessary.
        /// </summary>
        private static string PaDatabaseFileNameBody => "SELVANO_ProcessAnalyzer_2016_6";

        /// <summary>
        /// Used both as the database name searched for in the previous instance and as the logical
        /// file name when attaching copied files.
        /// </summary>
        private static string PreviousVersionPaDatabase => "SELVANO_ProcessAnalyzer_6";

        private static string EtlDatabaseName => "SELVANO_ProcessAnalyzer_6_ETL";

        /// <summary>
        /// Filename it is extended with unique string if necessary.
        /// </summary>
        private static string EtlDatabaseFileNameBody => "SELVANO_ProcessAnalyzer_2016_6_ETL";

        /// <summary>
        /// Deletes the current main and sandbox instances if present. No file name is passed, so
        /// their data and log files stay on disk.
        /// </summary>
        public static Exception DeleteDatabase()
        {
            CheckExistingInstances(out bool paExists, out bool etlExists);

            Exception paError = null, ptlError = null;

            if (paExists)
                paError = DeleteDatabaseInstance(PaDatabaseInstance);

            if (etlExists)
                ptlError = DeleteDatabaseInstance(EtlDatabaseInstance);

            // When both deletions fail, only the main instance error is returned.
            return paError ?? ptlError;
        }

        /// <summary>
        /// Deletes only the previous main instance, looked up by its settings name; the previous
        /// sandbox instance is not touched here.
        /// </summary>
        public static Exception DeletePreviousVersionDatabase()
        {
            CheckExistingInstances(out bool paExists, out bool etlExists, PreviousPaDatabaseInstance);

            if (!paExists)
                return null;

            return DeleteDatabaseInstance(PreviousPaDatabaseInstance);
        }

        /// <summary>
        /// Makes sure the sandbox instance and database exist, then points the core sandbox
        /// connection string at that instance's pipe. The main database is not touched.
        /// </summary>
        public static void RestoreDefaultSandboxConnection()
        {
            List<string> instances;

            try
            {
                instances = LocalDbWrapper.GetInstanceNames().ToList();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error querying localdb instances: " + ex.Message);
            }

            bool etlExists = instances.Contains(EtlDatabaseInstance);
            string databaseFileName1 = "";
            string etlDbPipe = InitializeStandaloneDatabaseInstance(
                instanceName: EtlDatabaseInstance,
                databaseName: EtlDatabaseName,
                prettyName: "standalone ETL database instance",
                instanceExists: etlExists,
                sandboxDatabase: true,
                databaseSetupScript: "",
                databaseFileName: ref databaseFileName1);

            CoreInterface.Instance.SandboxConnectionString = String.Format("Server={0};DataBase={1};Integrated Security=true;",
                                                               etlDbPipe,
                                                               EtlDatabaseName);
        }


        /// <summary>
        /// Throws when LocalDB 13.0 is missing. On success, ConnectionString and LogOnName are
        /// written into parameters, so the dictionary must be writable.
        /// </summary>
        public static void InitializeStandaloneDatabase(IDictionary<string, string> parameters)
        {
            if (!IsStandaloneAvailable())
                throw new ApplicationException("Standalone database is unavailable!");

            bool paExists = false, etlExists = false;
            string databaseFileName = "";
            string paDbPipe;
            string databaseFileName1 = "";
            string instanceScript = "";
            bool oldDatabaseCopied = false;

            bool prevDatabaseDeleted;
            bool prevSandboxDeleted;
            try
            {
                // Adds five steps to the progress maximum, matching the five AdvanceProgress(1)
                // calls on the success path.
                ProgressHelper.IncreaseProgressMaximum(5, false);

                // check if instance PA or ETL exist
                IList<string> instances;

                try
                {
                    instances = LocalDbWrapper.GetInstanceNames();

                    etlExists = instances.Contains(EtlDatabaseInstance);
                    paExists = instances.Contains(PaDatabaseInstance);
                    // These two flags are set when the previous main and previous sandbox
                    // instances are present.
                    prevDatabaseDeleted = instances.Contains(PreviousPaDatabaseInstance);
                    prevSandboxDeleted = instances.Contains(PreviousEltDatabaseInstance);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Error querying localdb instances: " + ex.Message);
                }

                ProgressHelper.AdvanceProgress(1);

                // The sandbox instance is set up first because its pipe name is needed when the
                // main instance writes its sandbox connection string.
                string etlDbPipe = InitializeStandaloneDatabaseInstance(
                    instanceName: EtlDatabaseInstance,
                    databaseName: EtlDatabaseName,
                    prettyName: "standalone ETL database instance",
                    instanceExists: etlExists,
                    sandboxDatabase: true,
                    databaseSetupScript: instanceScript,
                    databaseFileName: ref databaseFileName1);

                ProgressHelper.AdvanceProgress(1);

                var fromDatabase = Functions.GetParameterValue(parameters, "DBInitPreviousDBFileName", "", true);
                // Unless an empty database is requested, a given previous database file is copied
                // next to itself under a new unique name and later attached. Any previous main
                // instance is deleted before the copy.
                if (!Functions.GetParameterValueAsBool(parameters, "DBInitUseEmptyDB"))
                {
                    if (!String.IsNullOrEmpty(fromDatabase))
                    {
                        if (prevDatabaseDeleted)
                            DeleteDatabaseInstance(PreviousPaDatabaseInstance);

                        databaseFileName = CopyDbFiles(fromDatabase, PaDatabaseFileNameBody);
                        oldDatabaseCopied = true;
                    }
                    else
                    {
                        // With no current main instance, a previous one and no file given, the
                        // previous database is looked up. If it is found, an approval exception
                        // carrying its file path stops initialization; otherwise a new empty
                        // database is created.
                        if (!paExists && prevDatabaseDeleted)
                        {
                            Log.WriteLogEntry("Previous localDB instance exist. Validate database.", ErrorCode.Info);

                            try
                            {
                                string previousDatabaseFile = GetStandaloneDatabaseFile(PreviousPaDatabaseInstance, PreviousVersionPaDatabase,
                                    "Previous version standalone database instance", out long _);

                                if (previousDatabaseFile != null)
                                {
                                    throw DatabaseUpgradeUserApproval.Make(previousDatabaseFile);
                                }

                                Log.WriteLogEntry("Expected previous database is not found. Previous version: " + PreviousVersionPaDatabase, ErrorCode.RecoverableError);
                            }
                            catch (Microsoft.Data.SqlClient.SqlException ex)
                            {
                                // SQL errors while probing the previous instance are only logged,
                                // and initialization goes on with an empty database.
                                Log.WriteLogEntryForException(ex, ErrorCode.RecoverableError);
                            }

                            Log.WriteLogEntry("Continue and initialize new empty database. If old data is needed copy it manually to new database", ErrorCode.Info);
                        }
                    }
                }

                ProgressHelper.AdvanceProgress(1);

                paDbPipe = InitializeStandaloneDatabaseInstance(
                    instanceName: PaDatabaseInstance,
                    databaseName: PaDatabaseName,
                    prettyName: "standalone database instance",
                    instanceExists: paExists,
                    sandboxDatabase: false,
                    databaseSetupScript: instanceScript,
                    databaseFileName: ref databaseFileName,
                    sandboxPipeName: etlDbPipe,
                    oldDatabaseCopied: oldDatabaseCopied);

                ProgressHelper.AdvanceProgress(1);

                // The caller receives a connection string for the main instance pipe and the
                // version-specific database name.
                parameters["ConnectionString"] = String.Format("Server={0};DataBase={1};Integrated Security=true;",
                                                                paDbPipe,
                                                                PaDatabaseName);
                parameters["LogOnName"] = "Administrator";
            }
            catch (FaultException<DatabaseUpgradeUserApproval>)
            {
                // Upgrade approval and skip faults pass through without the cleanup below, so no
                // instances are deleted for them.
                throw;
            }
            catch (FaultException<DatabaseUpgradeSkipped>)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Something failed, undo
                Log.WriteLogEntryForException(ex, ErrorCode.RecoverableError);

                // Only instances that did not exist at the start are deleted, together with any
                // data and log files recorded for them.
                if (!paExists) DeleteDatabaseInstance(PaDatabaseInstance, databaseFileName);
                if (!etlExists) DeleteDatabaseInstance(EtlDatabaseInstance, databaseFileName1);

                throw;
            }

            ProgressHelper.AdvanceProgress(1);


            // The previous sandbox instance is removed only after the new setup has succeeded.
            if (prevSandboxDeleted)
                DeleteDatabaseInstance(PreviousEltDatabaseInstance);
        }
        /// <summary>
        /// Copy the database of previous version of PA standalone version.
        /// </summary>
        /// <param name="previousDatabaseFileName">Full database file name of the old PA version.</param>
        /// <param name="databaseFileNameBase">The database file after coping is renamed using this base: {0}.mdf or {0}_2.mdf or ...</param>
        private static string CopyDbFiles(string previousDatabaseFileName, string databaseFileNameBase)
        {
            // The copy goes into the folder of the previous file. The data file gets a unique name
            // there, and the log file is named after it with _log.ldf.
            Log.WriteLogEntry("Copy new database from previous DB file: " + previousDatabaseFileName, ErrorCode.Info);

            // Copy and rename the DB files
            var dbPath = Path.GetDirectoryName(previousDatabaseFileName);
            string databaseFile = NewDatabaseFileName(databaseFileNameBase, dbPath);

            File.Copy(previousDatabaseFileName, databaseFile);
            var dbLogFile = dbPath + "\\" + Path.GetFileNameWithoutExtension(databaseFile)
                            + "_log.ldf";
            var oldDbLogFile = dbPath + "\\" + Path.GetFileNameWithoutExtension(previousDatabaseFileName)
                            + "_log.ldf";

            // The previous log file must exist under the matching _log.ldf name, or File.Copy
            // throws.
            File.Copy(oldDbLogFile, dbLogFile);

            return databaseFile;
        }

        /// <summary>
        /// Add postfix if the db file already exists.
        /// </summary>
        /// <param name="databaseFileNameBase">New database file name is constructed using this base: {0}.mdf or {0}_2.mdf or ...</param>
        private static string NewDatabaseFileName(string databaseFileNameBase, string databaseRoot)
        {
            // Tries base.mdf first and then adds suffixes starting at 2. For example, with root
            // C:\Db and body B, if B.mdf and B_2.mdf both exist the result is C:\Db\B_3.mdf.
            string databaseFile = databaseRoot + @"\" + databaseFileNameBase + ".mdf";

            int i = 1;
            while (File.Exists(databaseFile))
            {
                databaseFile = string.Format(@"{0}\{1}_{2}.mdf", databaseRoot, databaseFileNameBase, ++i);
            }

            return databaseFile;
        }
    }
}
