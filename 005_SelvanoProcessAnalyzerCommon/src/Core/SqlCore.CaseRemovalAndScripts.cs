using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.ServiceModel;

namespace Selvano.ProcessAnalyzer.Common.Core
{
  public abstract partial class SqlCore : CoreInterface
  {
    /// <summary>
    /// Remove cases and events according to the filter given. Based on padu-material.
    /// </summary>
    /// <param name="modelId">Model id</param>
    /// <param name="caseNames">If null, all cases and events are removed, otherwise filters for the case names.</param>
    /// <param name="writeToLogAction">Write status message here.</param>
    public void RemoveCases(long modelId, List<string> caseNames = null, Action<string, ErrorCode> writeToLogAction = null)
    {
      SqlDatabaseOperation.OperationWrapper(
        operationConstructor: () => SqlDatabaseOperation.GetSafeOperation(ConnectionString),
        action: (operation) =>
        {
          // Models whose event data comes from a data source cannot have cases or events removed.
          // The same check runs before the operation's model id is set.
          operation.CheckModelCompatibilityVersionAndSupportOfModelDataChange(modelId, ImportMode.CaseData, out CoreObject.Model.ModelConfiguration modelConfig);
          if (modelConfig?.DataSource?.Events?.DataSourceType != null)
            throw UnsupportedOperation.Make(string.Format("Model (Id: {0}) has {1} DataSource defined and does not support changes of cases or events", modelId, modelConfig.DataSource.Events.DataSourceType), "Unsupported operation.");
          operation.ModelId = modelId;
          RemoveCases(operation, caseNames, writeToLogAction);
        },
        dbOperationName: "RemoveCases"
        );
    }

    /// <summary>
    /// Remove cases and events according to the filter given. Based on padu-material.
    /// </summary>
    /// <param name="operation">The database operation.</param>
    /// <param name="caseNames">If null, all cases and events are removed, otherwise filters for the case names.</param>
    /// <param name="writeToLogAction">Write status message here.</param>
    public void RemoveCases(SqlDatabaseOperation operation, List<string> caseNames = null, Action<string, ErrorCode> writeToLogAction = null)
    {
      // The model is loaded before deleting so the "before" counts can be logged. It is loaded
      // again after the commit to report the "after" counts.
      var model = GetModel(operation.ModelId);

      // The default logger writes every message as Information and ignores the error code it is
      // passed.
      if (writeToLogAction == null)
        writeToLogAction = (message, errorCode) => ProgressHelper.AddMessage(message, ErrorCode.Information);

      writeToLogAction($"Remove cases for model id={model.Id} started", ErrorCode.Information);
      writeToLogAction($"Number of cases in model (before): {model.NCases}", ErrorCode.Information);
      writeToLogAction($"Number of events in model (before): {model.NEvents}", ErrorCode.Information);

      if (caseNames != null)
      {
        writeToLogAction($"Number of cases to be removed: {caseNames.Count}", ErrorCode.Information);
        // An empty list means nothing is removed. The method returns before the caches are
        // dropped, the model-changed notification runs and the commit happens, so the "after"
        // counts are never logged in that case.
        if (!caseNames.Any())
          return;

        var numberOfDistinctCases = 0L;
        var numberOfDistinctEvents = 0L;
        var numberOfDeletedEvents = 0L;
        var numberOfDeletedCases = 0L;

        SqlParameter[] sqlParameters;
        string sqlPreStoredProcedureCode = "";
        string sqlPostStoredProcedureCode = "";
        string tvParam = SqlUtils.CopyStringListToTemporaryTable("PA_TABLETYPE_NVarCharMax", caseNames, "NVARCHAR(MAX)", ref sqlPreStoredProcedureCode, ref sqlPostStoredProcedureCode, out sqlParameters);
        // Only the attribute tables with suffix 1 are cleaned here. The remove-all branch below
        // truncates every PA_ATTRIBUTE_EVENT_ and PA_ATTRIBUTE_CASE_ table of the model.
        string eventAttributeTable = string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "EVENT", operation.ModelId, 1);
        string caseAttributeTable = string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "CASE", operation.ModelId, 1);
        // Counts come back as four result sets in this order: matched cases, their events, deleted
        // events, deleted cases. The reader below takes them positionally, so adding or moving a
        // SELECT ROWCOUNT_BIG() shifts every count.
        var command = operation.CreateCommand($@"
-- PASQLCore RemoveCases withNames
{sqlPreStoredProcedureCode}

SELECT DISTINCT CAS_ID
INTO #CaseIds 
FROM {SqlConstants.TableCase}
  INNER JOIN {tvParam} ON
    CAST ({SqlConstants.TableCase}.CAS_NAME COLLATE DATABASE_DEFAULT AS NVARCHAR(MAX)) = {tvParam}.VALUE_1 COLLATE DATABASE_DEFAULT
WHERE 
  CAS_MODEL_ID = @modelId

SELECT ROWCOUNT_BIG();

SELECT DISTINCT EVT_ID
INTO #EventIds 
FROM {SqlConstants.TableEvent}
  INNER JOIN #CaseIds ON
    EVT_CASE_ID = #CaseIds.CAS_ID
WHERE 
  EVT_MODEL_ID = @modelId

SELECT ROWCOUNT_BIG();

DELETE ea FROM {eventAttributeTable} ea
  INNER JOIN #EventIds ON
    EA_EVENT_ID = #EventIds.EVT_ID

DELETE e FROM {SqlConstants.TableEvent} e
   INNER JOIN #EventIds ON
    e.EVT_ID = #EventIds.EVT_ID

SELECT ROWCOUNT_BIG();

DELETE ca FROM {caseAttributeTable} ca
  INNER JOIN #CaseIds ON
    CA_CASE_ID = #CaseIds.CAS_ID

DELETE c FROM {SqlConstants.TableCase} c
  INNER JOIN #CaseIds ON
    c.CAS_ID = #CaseIds.CAS_ID

SELECT ROWCOUNT_BIG();

{sqlPostStoredProcedureCode}
");
        command.Parameters.AddRange(sqlParameters);
        command.Parameters.AddWithValue("@modelId", operation.ModelId);

        command.ExecuteCancelableStackReader(reader =>
        {
          // Each count is read only if its result set exists and has a row, so a missing set
          // leaves that count at zero.
          if (reader.Read())
            numberOfDistinctCases = reader.GetInt64();
          if (reader.NextResult() && reader.Read())
            numberOfDistinctEvents = reader.GetInt64();
          if (reader.NextResult() && reader.Read())
            numberOfDeletedEvents = reader.GetInt64();
          if (reader.NextResult() && reader.Read())
            numberOfDeletedCases = reader.GetInt64();
        });

        writeToLogAction($"Number of distinct cases: {numberOfDistinctCases}", ErrorCode.Information);
        writeToLogAction($"Number of distinct events: {numberOfDistinctEvents}", ErrorCode.Information);
        writeToLogAction($"Number of cases removed: {numberOfDeletedCases}", ErrorCode.Information);
        // The "not found" figure compares the names passed in with the cases deleted. Duplicate
        // names or names matching several cases can skew it, and it can even go negative.
        writeToLogAction($"Number of cases not found: {caseNames.Count - numberOfDeletedCases}", ErrorCode.Information);
        writeToLogAction($"Number of events removed: {numberOfDeletedEvents}", ErrorCode.Information);
      }
      else
      {
        // Remove all cases and events
        writeToLogAction($"Remove all cases", ErrorCode.Information);
        // Attribute tables are emptied with TRUNCATE through dynamic SQL, because their names
        // depend on the model id. The LIKE patterns escape underscores with [_] so that, for
        // example, model 1 does not also match tables of model 12.
        var command = operation.CreateCommand($@"
-- PASQLCore RemoveCases all
DECLARE @tableName SYSNAME, @dynamicSql NVARCHAR(MAX)
DECLARE TableNameCursor CURSOR FOR
  SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA[_]ATTRIBUTE[_]EVENT[_]{operation.ModelId}[_]%' OR TABLE_NAME LIKE 'PA[_]ATTRIBUTE[_]CASE[_]{operation.ModelId}[_]%'

OPEN TableNameCursor

FETCH NEXT FROM TableNameCursor INTO @tableName
WHILE @@FETCH_STATUS = 0
BEGIN
  SET @dynamicSql = 'TRUNCATE TABLE ' + @tableName;
  EXEC (@dynamicSql)
  FETCH NEXT FROM TableNameCursor INTO @tableName
END
CLOSE TableNameCursor
DEALLOCATE TableNameCursor

DELETE FROM {SqlConstants.TableEvent}
WHERE 
  EVT_MODEL_ID = @modelId;

DELETE FROM {SqlConstants.TableCase}
WHERE 
  CAS_MODEL_ID = @modelId;
");
        command.Parameters.AddWithValue("@modelId", operation.ModelId);
        command.ExecuteNonQuery();
      }

      // Cache tables and cached data are cleared before the change is announced and committed, so
      // nothing built from the deleted rows stays valid.
      operation.DeleteCacheTablesForModel(operation.ModelId);

      RemoveCachedDataForModel (operation.ModelId, false);

      operation.OnModelChanged(operation.ModelId, SessionManager.CurrentUserId, false);

      // Commit is called here with true, while the script methods below call it with false.
      operation.Commit(true);

      model = GetModel(operation.ModelId);
      writeToLogAction($"Number of cases in model (after): {model.NCases}", ErrorCode.Information);
      writeToLogAction($"Number of events in model (after): {model.NEvents}", ErrorCode.Information);
    }

    /// <summary>
    /// Remove case attributes of model. Based on padu-material.
    /// </summary>
    public void RemoveCaseAttributes(SqlDatabaseOperation operation, CoreObject.Model.ModelConfiguration modelConfiguration = null)
    {
      // Drop and re-create existing attributes tables and models
      if (modelConfiguration?.DataSource?.Cases?.DataSourceType == CoreObject.Model.DataSourceTypes.DataTable)
      {
        var model = GetModel(operation.ModelId);
        var integrationTableId = ((Integration.SqlCore)Integration).GetTableIdByName(model.ProjectId, $"{model.Name} cases");
        if (!integrationTableId.HasValue)
          return;
        ((Integration.SqlCore)Integration).DeleteDataFromIntegrationTable(operation, integrationTableId.Value);
      }
      else
      {
        string caseAttributeTable = string.Format("PA_ATTRIBUTE_{0}_{1}_{2}", "CASE", operation.ModelId, 1);
        // All case attribute tables of the model are dropped. Only table 1 is then re-created,
        // with just the key column, and the case attribute type rows of the model are deleted to
        // match.
        var command = operation.CreateCommand($@"
-- PASQLCore RemoveCaseAttributes
DECLARE @tableName SYSNAME, @dynamicSql NVARCHAR(MAX)
DECLARE TableNameCursor CURSOR FOR
  SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_NAME LIKE 'PA[_]ATTRIBUTE[_]CASE[_]{operation.ModelId}[_]%'

OPEN TableNameCursor

FETCH NEXT FROM TableNameCursor INTO @tableName
WHILE @@FETCH_STATUS = 0
BEGIN
  SET @dynamicSql = 'DROP TABLE ' + @tableName;
  EXEC (@dynamicSql)
  FETCH NEXT FROM TableNameCursor INTO @tableName
END
CLOSE TableNameCursor
DEALLOCATE TableNameCursor

CREATE TABLE {caseAttributeTable} (
CA_CASE_ID BIGINT PRIMARY KEY WITH FILLFACTOR = 80
)

DELETE FROM {SqlConstants.TableAttributeType}
WHERE 
  ATY_MODEL_ID = @modelId
  AND ATY_TYPE = {Convert.ToInt32(ExtraAttributeType.Case).ToString(CultureInfo.InvariantCulture)};
");
        command.Parameters.AddWithValue("@modelId", operation.ModelId);
        command.ExecuteNonQuery();
      }

      operation.OnModelChanged(operation.ModelId, SessionManager.CurrentUserId, false);

      operation.Commit(true);
    }

    /// <summary>
    /// Get number of events, event attribute values and case attribute values and corresponding maximum values for a user.
    /// </summary>
    /// <param name="operation">The operation in whose transaction or connection the query will be run.</param>
    /// <param name="numEvents">The number of events.</param>
    /// <param name="numEventAttributes">The number of event attributes.</param>
    /// <param name="numCaseAttributes">The number of case attributes.</param>
    /// <param name="maxNumEvents">The maximum number of events.</param>
    /// <param name="maxNumEventAttributes">The maximum number of event attribute values.</param>
    /// <param name="maxNumCaseAttributes">The maximum number of case attribute values.</param>
    public void GetModelComplexity(SqlDatabaseOperation operation, long modelId, out long numEvents, out long numEventAttributes, out long numCaseAttributes, out long? maxNumEvents, out long? maxNumEventAttributes, out long? maxNumCaseAttributes)
    {
      SqlUtils.GetMaximumModelComplexityForUser(operation.Connection, operation.Transaction, SessionManager.CurrentUserId, out long? maxNumEventsGlobal, out long? maxNumEventAttributesGlobal, out long? maxNumCaseAttributesGlobal);
      SqlUtils.GetModelComplexity(operation.Connection, operation.Transaction, modelId, out numEvents, out numEventAttributes, out numCaseAttributes, out maxNumEvents, out maxNumEventAttributes, out maxNumCaseAttributes);

      // A limit is given only where the user's global maximum exists. Where the global value is
      // null, the per-model maximum is reported as null, meaning no limit, before the activation
      // manager adjusts the values.
      if (!maxNumEventsGlobal.HasValue)
        maxNumEvents = null;
      if (!maxNumEventAttributesGlobal.HasValue)
        maxNumEventAttributes = null;
      if (!maxNumCaseAttributesGlobal.HasValue)
        maxNumCaseAttributes = null;


      // This step runs only when an activation manager is present, so without one the values above
      // are returned unchanged.
      ActivationManager?.AdjustMaximumModelComplexity(ref maxNumEvents, ref maxNumEventAttributes, ref maxNumCaseAttributes);
    }

    /// <summary>
    /// If the database is used only for this running instance, all cache tables of the database are dropped.
    /// </summary>
    public void CleanUpStandaloneDatabase()
    {
      // This only does anything for a database used by this instance alone. In a shared database,
      // cache tables may belong to other instances.
      if (!IsStandaloneDatabase)
        return;

      SqlDatabaseOperation.OperationWrapper(ConnectionString, true, (operation) =>
      {
        // Drop all cache tables
        operation.DropAllCacheTables();

        // Commit
        operation.Commit(false);
      }, "CleanUpStandaloneDatabase");
    }

    /// <summary>
    /// Returns statistics of the database.
    /// </summary>
    public Dictionary<string, string> GetDataSourceStatistics()
    {
      return SqlDatabaseOperation.OperationWrapper(ConnectionString, false, (operation) =>
      {
        // NOTE: Minimum file size of the database, not current size (see results of sp_spaceused)
        var command = operation.CreateCommand(@"
SELECT
  CAST((8 * SUM(fs.size)) AS BIGINT),
  MIN(physical_name)
FROM 
  sys.master_files AS fs
    INNER JOIN sys.databases AS db ON
	  fs.database_id = db.database_id
WHERE 
  (db.name = DB_NAME()) AND (fs.type = 0)
GROUP BY
  db.database_id;
");
        var result = new Dictionary<string, string>();
        using (var reader = command.ExecuteStackReader())
        {
          if (reader.Read())
          {
            // Each IsDbNull and Get call moves on to the next column, so the size column must be
            // read before the file name column.
            if (!reader.IsDbNull())
              result["DatabaseFileSize"] = $"{reader.GetInt64().ToString(CultureInfo.InvariantCulture)} KB";
            if (!reader.IsDbNull())
              result["DatabaseFileName"] = reader.GetString();
          }
        }
        return result;
      }, "GetDataSourceStatistics");
    }

    /// <summary>
    /// Serializes scripts with given ids into a format that can be then imported using <see cref="ImportScripts"/>.
    /// </summary>
    public string ExportScripts(IEnumerable<long> ids, IDictionary<string, string> parameters = null)
    {
      SessionManager.CheckGlobalUserPermission(global::Selvano.Utils.PermissionType.FullAccess);

      var idList = ids as List<long> ?? ids.ToList();
      // No ids gives null rather than an empty export.
      if (idList.Count == 0)
        return null;
      var scripts = GetScripts(idList).ToList();
      // If fewer scripts come back than ids were asked for, some are missing or not visible to the
      // user. In that case the export is refused as unauthorized instead of returning only part of
      // the scripts.
      if (idList.Count != scripts.Count)
        throw UnauthorizedAccess.Make();
      return CoreObject.Script.Export(this, scripts);
    }

    /// <summary>
    /// Imports scripts from a serialization created by <see cref="ExportScripts"/>.
    /// </summary>
    /// <returns>Created script ids.</returns>
    public IEnumerable<long> ImportScripts(string serialized, IDictionary<string, string> parameters = null)
    {
      SessionManager.CheckGlobalUserPermission(global::Selvano.Utils.PermissionType.FullAccess);

      var scripts = CoreObject.Script.CreateFromExport(serialized, parameters);
      // A serialization that cannot be parsed gives null, and nothing is written.
      if (scripts == null)
        return null;

      SqlDatabaseOperation.OperationWrapper(() =>
      {
        return new SqlDatabaseOperation(ConnectionString, true)
        {
          SessionManager = this.SessionManager,
        };
      },
      (operation) =>
      {
        CoreObject.Script.Import(operation, scripts, parameters);
        operation.Commit(false);
      }, "ImportScripts"
      );

      // The ids are taken from the script objects after the import. Any script without an id is
      // reported as 0, and the sequence is evaluated lazily.
      return scripts.Select(item => item.Id.GetValueOrDefault());
    }

    /// <summary>
    /// Gets full physical path of server database files
    /// </summary>
    public IDictionary<string, string> GetDatabaseFileNames()
    {
      IDictionary<string, string> mainDatabasePaths = SqlDatabaseOperation.OperationWrapper(ConnectionString, false, (operation) =>
      {
        var command = operation.CreateCommand(@"
SELECT name, physical_name 
FROM sys.database_files 
");
        return operation.GetStringDictionaryFromDatabase(command);
      }, "GetDatabaseFileNames (MainDB)");

      // Only if sandbox instance is available, add it to the dictionary
      if(!IsSandboxAvailable)
      {
        return mainDatabasePaths;
      }

      IDictionary<string, string> sandboxDatabasePaths = SqlDatabaseOperation.OperationWrapper(SandboxConnectionString, false, (operation) =>
      {
        var command = operation.CreateCommand(@"
SELECT name, physical_name 
FROM sys.database_files 
");
        return operation.GetStringDictionaryFromDatabase(command);
      }, "GetDatabaseFileNames (sandbox)");

      mainDatabasePaths.AddRange(sandboxDatabasePaths, replaceExisting: false);
      return mainDatabasePaths;
    }

    /// <summary>
    /// Sets a script to the database. Inserts or updates the script id if parameter is <see lang="null"/>. If the script id is not <see lang="null"/> and is not in the database, exception is thrown.
    /// </summary>
    /// <param name="script"></param>
    /// <param name="parameters"></param>
    /// <returns>The id of the script updated</returns>
    public long? SetScript(CoreObject.Script script, IDictionary<string, string> parameters = null)
    {
      SessionManager.CheckGlobalUserPermission(global::Selvano.Utils.PermissionType.FullAccess);

      return SqlDatabaseOperation.OperationWrapper(() =>
      {
        return new SqlDatabaseOperation(ConnectionString, true)
        {
          SessionManager = this.SessionManager,
        };
      },
      (operation) =>
      {
        script.WriteToDatabase(operation, true, false, false);
        operation.Commit(false);
        return script.Id;
      }, "SetScript"
      );
    }

    public void DeleteScripts(IEnumerable<long> scriptIds, IDictionary<string, string> parameters = null)
    {
      SessionManager.CheckGlobalUserPermission(global::Selvano.Utils.PermissionType.FullAccess);

      SqlDatabaseOperation.OperationWrapper(() =>
      {
        return new SqlDatabaseOperation(ConnectionString, true)
        {
          SessionManager = this.SessionManager,
        };
      },
      (operation) =>
      {
        CoreObject.Script.Delete(operation, scriptIds);
        operation.Commit(false);
      }, "DeleteScripts"
      );
    }

    /// <summary>
    /// Get an analysis on the statuses of available models.
    /// </summary>
    /// <param name="operation">A database operation that the analysis will query the data with.</param>
    /// <param name="translator">Will be used to set the <see cref="SqlCore.Translator"/> in the resulting analysis for future translations.</param>
    /// <param name="parameters">Optional serialized parameters for the analysis. These will be appended onto the given model/project filter parameters.</param>
    public Analysis.GenericAnalysis GetModelReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
    {
      var models = GetModels(parameters: parameters).ToList();

      // Users, project names and model names are collected so the analysis can turn ids into
      // display names.
      var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.DisplayName)).ToList();
      var projects = operation.GetProjectNames();
      var conversion = NameConverter(users, projects, models.Select(m => new ObjectIdName(m.Id, m.Name, m.Flags)).ToList());

      var modelRowValues = models.ToList<IRowDataObject>();
      return RowDataAnalysis.GetAnalysis(modelRowValues, Analysis.AnalysisType.ModelReport, translator, parameters, () => new Analysis.ModelReportAnalysis(this, translator, parameters), conversion);
    }

    /// <summary>
    /// Get an analysis on the statuses of available projects.
    /// </summary>
    /// <param name="operation">A database operation that the analysis will query the data with.</param>
    /// <param name="translator">Will be used to set the <see cref="SqlCore.Translator"/> in the resulting analysis for future translations.</param>
    /// <param name="parameters">Optional serialized parameters for the analysis. These will be appended onto the given model/project filter parameters.</param>
    public Analysis.GenericAnalysis GetProjectReportAnalysis(SqlDatabaseOperation operation, Translator translator, IDictionary<string, string> parameters = null)
    {
      var projects = GetProjects(parameters: parameters).ToList();

      var users = GetUserPublicData(operation).Select(u => new ObjectIdName(u.IdAsInteger, u.DisplayName)).ToList();
      // The project report converts only user ids, so it passes empty project and model lists.
      var conversion = NameConverter(users, new List<ObjectIdName>(), new List<ObjectIdName>());

      var projectRowValues = projects.ToList<IRowDataObject>();
      return RowDataAnalysis.GetAnalysis(projectRowValues, Analysis.AnalysisType.ProjectReport, translator, parameters, () => new Analysis.ProjectReportAnalysis(this, translator, parameters), conversion);
    }
  }
}
