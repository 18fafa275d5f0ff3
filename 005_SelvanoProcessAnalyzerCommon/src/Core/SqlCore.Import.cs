/*
 * Imports event, case and table data into process-mining models stored in SQL. Importer reads
 * ImportMode and takes one of two paths. For Events it runs a caller-supplied action inside a new
 * import operation. For Table and CaseData it only prepares the target model and writes the
 * resolved ids back into the parameters. ImporterIncremental checks a model, then
 * IncrementalImportAction compares the model's events with an integration data table using a T-SQL
 * MERGE, deletes events that are gone, can write change tables, and sends the added rows back
 * through Importer. InitializeModelForEventImport stores ModelId, ProjectId and DefaultViewId on
 * the operation, and later steps read them.
 */
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Model;
using static Selvano.ProcessAnalyzer.Common.CoreObject.View;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core
{
  /// <summary>
  /// Sql specific functionality for <seealso cref="ICoreInterface"/>.
  /// </summary>
  public abstract partial class SqlCore : CoreInterface
  {
    #region Public API: Import


    /// <summary>
    /// Central import entry that Import and IncrementalImportAction both reach. It returns the
    /// project/model/view ids for the caller, or null when ImportMode is none of Events, Table or
    /// CaseData.
    /// </summary>
    internal ProjectIdContainer Importer(
      IDictionary<string, string> parameters,
      Action<SqlImportDatabaseOperation> importAction,
      bool copyingProject = false, ModelViewId contextIds = null)
    {
      // ImportMode is an int in the parameter map and falls back to 0 when absent.
      var importMode = (ImportMode)Functions.GetParameterValue(parameters, "ImportMode", 0, true);

      if(ServiceActivationType == ActivationType.Limited)
      {
        // Limited activation rejects Events and CaseData here but still lets Table imports
        // through.
        if(importMode == ImportMode.Events || importMode == ImportMode.CaseData)
        {
          throw UnsupportedOperation.Make("SELVANO ProcessAnalyzer functionality is not enabled", "Unsupported operation.");
        }
      }

      // The whole switch runs inside CreateImplicitOperationIfNeeded, which is given the calling
      // method's name and the parameters.
      return CreateImplicitOperationIfNeeded(() =>
      {
        ProjectIdContainer resultProject = null;

        switch(importMode)
        {
        case ImportMode.Events:

          // The target project is ensured before the operation opens. The import action does all
          // the writing, and the commit follows it. With a null action nothing is imported, but
          // the operation is still committed.
          resultProject = CreateEmptyProjectIfNeeded(contextIds, parameters);
          using(var operation = CreateSqlImportDatabaseOperation(ConnectionString))
          {
            Functions.StartDebugTimer();

            importAction?.Invoke(operation);



            operation.Commit();

            ProgressHelper.AdvanceProgress(1);
          }
          break;

        case ImportMode.Table:
        // These modes share one operation. It resolves or creates the target model, rewrites the
        // target id parameters, and commits.
        case ImportMode.CaseData: // don't create new project for case data

          var isExistingModel = false;
          using(var operation = CreateSqlImportDatabaseOperation(ConnectionString))
          {
            // A true result means InitializeModelForEventImport created a new model. Its new model
            // id is then stored as TargetModelId so later steps in this request point at that
            // model. Otherwise the existing model's project id is stored as TargetProjectId.
            isExistingModel = InitializeModelForEventImport(operation, parameters, contextIds, out var contextIds2, out _);
            if(isExistingModel)
            {
              parameters["TargetModelId"] = contextIds2?.ModelId.ToString();
            }
            else
            {
              parameters["TargetProjectId"] = contextIds2?.ProjectId.ToString();
            }

            if(importMode == ImportMode.CaseData)
            {
              // For CaseData, case column information is added to the parameters in the same
              // operation, before the commit.
              PopulateParametersWithCaseColumnInfo(operation, parameters);
            }

            operation.Commit();
          }

          // When a model was created, the incoming contextIds are returned unchanged. Otherwise
          // the result keeps only contextIds.ModelId, with no project or view id.
          resultProject = isExistingModel ? contextIds : new ModelViewId((long?)null, contextIds.ModelId, null);

          break;
        }

        return resultProject;
      }, methodName: Functions.ExtractCallingMethodName(), parameters: parameters);
    }

    /// <summary>
    /// Returns the ids of projects under parentProjectId. The DebugTimer scope times whichever of
    /// the two lookups runs.
    /// </summary>
    public List<long> GetChildProjectIds(long parentProjectId)
    {
      using (new DebugTimer())
      {
        // The T-SQL version is for SQL Server; other metadata databases walk the projects through their context.
        if (!IsSqlServerMetadataDatabase) return Common.Sql.Entities.PaContext.OperationWrapper(ConnectionString, dbContext => dbContext.GetChildProjectIds(parentProjectId), nameof(GetChildProjectIds));
        return SqlDatabaseOperation.OperationWrapper(ConnectionString, false, operation =>
        {
          return operation.GetChildProjectIds(parentProjectId);
        }, "GetChildProjectIds");
      }
    }

    /// <summary>
    /// Incremental import into an existing model: events are added or removed to match an
    /// integration data table. Limited activation blocks it for every mode.
    /// </summary>
    internal ProjectIdContainer ImporterIncremental(Action<string, ErrorCode> writeToLogAction,
      ModelViewId contextIds, IDictionary<string, string> parameters)
    {
      if(ServiceActivationType == ActivationType.Limited)
      {
        throw UnsupportedOperation.Make("SELVANO ProcessAnalyzer functionality is not enabled", "Unsupported operation.");
      }

      return CreateImplicitOperationIfNeeded(() =>
      {
        // Uses its own SqlImportDatabaseOperation with this core's SessionManager, so permission
        // checks use the current session.
        return SqlDatabaseOperationBase.OperationWrapper(
          () => new SqlImportDatabaseOperation(this, ConnectionString, 0) { SessionManager = SessionManager }, operation =>
          {
            // The model id comes from contextIds first, then from the ModelId parameter. A result
            // of 0 means neither supplied one.
            long modelId = contextIds?.ModelId ?? 
              Functions.GetParameterValue<int>(parameters, "ModelId");
            if(modelId == 0)
            {
              throw UnsupportedOperation.Make("Missing 'ModelId' parameter.", "Unsupported operation.");
            }

            // Writing TargetModelId means InitializeModelForEventImport sees a nonzero id and
            // takes its existing-model path, even when contextIds is null. Its boolean result is
            // ignored here; only the default view ids and the configuration are used.
            parameters["TargetModelId"] = modelId.ToString(CultureInfo.InvariantCulture);
            InitializeModelForEventImport(operation, parameters, contextIds, out var defaultViewId, out var modelConfiguration);

            if(modelConfiguration != null)
            {
              // Models whose event data source type is set are refused. This includes the
              // datatable-backed models that InitializeModelForEventImport creates when
              // DataSourceType is not "Database".
              if(modelConfiguration.DataSource?.Events?.DataSourceType != null)
              {
                throw UnsupportedOperation.Make($"Model (Id: {modelId}) has {modelConfiguration.DataSource.Events.DataSourceType} DataSource defined and does not support incremental import of events", "Unsupported operation.");
              }
            }

            ProjectIdContainer resultContainer = defaultViewId;

            try
            {
              using (var timer = new DebugTimer())
              {
                // Any failure is passed to ProgressHelper as a message and then rethrown
                // unchanged.
                IncrementalImportAction(operation, writeToLogAction, parameters);

                writeToLogAction("Incremental import action completed. " + timer.GetElapsedTimeString(),
                  ErrorCode.Info);
              }

              ProgressHelper.AdvanceProgress(1);
            }
            catch(Exception e)
            {
              ProgressHelper.AddMessageForException(e);
              throw;
            }

            return resultContainer;
          }, "Import Incremental");
      }, methodName: Functions.ExtractCallingMethodName(), parameters: parameters);
    }

    /// <summary>
    /// Requires operation.ModelId to be set already. It checks the source and the optional change
    /// tables, builds one large T-SQL batch that marks each event as kept (0), deleted (-1) or
    /// added (1), and runs it. Unless SkipImport is set, it then imports the added rows.
    /// </summary>
    private void IncrementalImportAction(SqlImportDatabaseOperation operation, Action<string, ErrorCode> 
      writeToLogAction, IDictionary<string, string> parameters)
    {
      // The model that InitializeModelForEventImport validated and set on the operation.
      long modelId = operation.ModelId;
      writeToLogAction($"Incremental import to modelId: {modelId}", ErrorCode.Info);

      // The source event data table is required. An id of 0 means the parameter is missing.
      var dataTableId = Functions.GetParameterValue<int>(parameters, "Event_DataTableId");
      writeToLogAction($"Import source ({"Event_DataTableId"}): {dataTableId}", ErrorCode.Info);
      if (dataTableId == 0)
      {
        throw UnsupportedOperation.Make("Missing 'Event_DataTableId' parameter.", "Unsupported operation.");
      }
      // The table must be known to the integration layer, and the user must have Write permission
      // on the project that owns it. Otherwise the access is reported as unauthorized.
      var tableId = ((Integration.SqlCore)Integration).VerifyTableId(dataTableId);
      if (tableId == null)
      {
        throw UnauthorizedAccess.Make();
      }
      ValidateTablePermissions(operation, dataTableId);

      // The optional table that receives deleted events gets the same verification. An id of 0
      // skips it.
      var deletedEventsDataTableId = Functions.GetParameterValue<int>(parameters, "DeletedEvents_DataTableId");
      if(deletedEventsDataTableId != 0)
      {
        writeToLogAction($"Log deletions ({"DeletedEvents_DataTableId"}): {deletedEventsDataTableId}", ErrorCode.Info);
        tableId = ((Integration.SqlCore)Integration).VerifyTableId(deletedEventsDataTableId);
        if (tableId == null)
        {
          throw UnauthorizedAccess.Make();
        }
        ValidateTablePermissions(operation, deletedEventsDataTableId);
      }

      // The optional table that receives added events is checked in the same way.
      var addedEventsDataTableId = Functions.GetParameterValue<int>(parameters, "AddedEvents_DataTableId");
      if(addedEventsDataTableId != 0)
      {
        writeToLogAction($"Log additions ({"AddedEvents_DataTableId"}): {addedEventsDataTableId}", ErrorCode.Info);
        tableId = ((Integration.SqlCore)Integration).VerifyTableId(addedEventsDataTableId);
        if (tableId == null)
        {
          throw UnauthorizedAccess.Make();
        }
        ValidateTablePermissions(operation, addedEventsDataTableId);
      }

      var appliedEventAttributesParameter = Functions.GetParameterValue<string>(parameters, "AppliedEventAttributes", "");
      writeToLogAction("AppliedEventAttributes: '" + appliedEventAttributesParameter + "'", ErrorCode.Info);

      // The first three user columns are used as case name, activity name and start time, in that
      // order, in the MERGE below. Any further columns are treated as event attributes.
      var userColumnNames = ((Integration.SqlCore)Integration).GetUserColumnNames(dataTableId);

      // Fewer than three columns cannot provide the match key. Exactly three leaves an empty
      // attribute list.
      if (userColumnNames.Count < 3)
      {
        throw UnsupportedOperation.Make($"Not enough column in datatable: {dataTableId}", "Unsupported operation.");
      }

      var attributeColumnsName = userColumnNames.GetRange(3, userColumnNames.Count - 3);

      //The name of the temp table where the event attributes are stored
      var attributeTableName = "PA_ATTRIBUTE_" + "EVENT" + "_" + modelId + "_" + 1;

      //Dictionary containing the attribute names and the corresponding ID values for the specific model.
      var attributeTypes = operation.GetAttributeTypeNames(modelId, null);

      //Dictionary containing attribute names and corresponding ID's.
      //Used for verifying applied event attribute names.
      Dictionary<string, long> modelEventAttributeIds = new();

      var eventAttributesTableColumnNames = "";
      var newEventAttributesSelectValues = "";
      var newEventAttributesColumnNames = "";
      var newEventAttributesTableColumnNames = "";

      // attributeTypes maps attribute id to name. For id 7 named "Region", this adds
      // ",[EA_VALUE_7]" and ",[EA_VALUE_7] AS [Region]". Because Add throws on a repeated key, two
      // model attributes with the same name stop the import.
      foreach (var keypair in attributeTypes)
      {
        eventAttributesTableColumnNames += $",[EA_VALUE_{keypair.Key}]";
        newEventAttributesSelectValues += $",[EA_VALUE_{keypair.Key}] AS {QuoteSqlIdentifier(keypair.Value)}";

        //Dictionary containing all attribute names as keys and the corresponding ID's as values for the specific model.
        modelEventAttributeIds.Add(keypair.Value, keypair.Key);

        // A data table column that matches the name, ignoring case, is mapped to the model
        // attribute and removed from the list. Whatever is left afterwards counts as new
        // attributes.
        var column = attributeColumnsName.Find(s => s.Equals(keypair.Value, StringComparison.OrdinalIgnoreCase));
        if (column != null)
        {
          newEventAttributesColumnNames += $",DATATABLE.{QuoteSqlIdentifier(column)} AS {QuoteSqlIdentifier(keypair.Value)}";
          newEventAttributesTableColumnNames += "," + QuoteSqlIdentifier(keypair.Value);
          attributeColumnsName.Remove(column);
        }
      }

      var additionalJoinConditions = "";
      if (!string.IsNullOrWhiteSpace(appliedEventAttributesParameter))
      {
        // The list is split on commas without trimming. Each name must match a model attribute
        // name exactly, and a data table column ignoring case. Each match narrows the MERGE join
        // so that its value must also be equal.
        var appliedEventAttributes = appliedEventAttributesParameter.Split(',');
        foreach (var appliedEventAttribute in appliedEventAttributes)
        {
          if (!modelEventAttributeIds.TryGetValue(appliedEventAttribute, out var eventAttributeId))
          {
            throw UnsupportedOperation.Make($"EventAttribute '{appliedEventAttribute}' not found from model (Id:{modelId}), stopping incremental import.", "Unsupported operation.");
          }

          var attributeInDataTable = userColumnNames.Find(s => s.Equals(appliedEventAttribute, StringComparison.OrdinalIgnoreCase));
          if(attributeInDataTable == null)
          {
            throw UnsupportedOperation.Make($"EventAttribute '{appliedEventAttribute}' not found from event data table (Id:{dataTableId}), stopping incremental import.", "Unsupported operation.");
          }

          additionalJoinConditions += $"      AND target.[EA_VALUE_{eventAttributeId}] = Datatable.{QuoteSqlIdentifier(attributeInDataTable)} \r\n";
        }
      }

      //New attributes, if new attributes exists
      var newEventAttributesSelect = "";
      // Columns not matched to a model attribute are selected under their own quoted names.
      if (attributeColumnsName.Any())
      {
        newEventAttributesSelect = attributeColumnsName.Aggregate("", (current, newAttribute) => current + ("," + QuoteSqlIdentifier(newAttribute)));
      }

      // Joins rows back to the data table by EVT_ID = IDA_ID. For added rows, EVT_ID holds the
      // data table's IDA_ID (set by the MERGE insert), so this join returns their source columns.
      var datatableJoin = $@"
LEFT OUTER JOIN PA_INTEGRATION_DATA_{dataTableId} AS DATATABLE WITH (NOLOCK) ON
	  EVENTS.EVT_ID = DATATABLE.IDA_ID";

      // Events match on case and activity names converted to NVARCHAR(440) and start time
      // converted to DATETIME, plus any applied attribute conditions.
      var mergeFromStatement = $@"
  USING PA_INTEGRATION_DATA_{dataTableId} AS DataTable
    ON (target.EVT_CASE_NAME = CONVERT(NVARCHAR(440),DataTable.{QuoteSqlIdentifier(userColumnNames[0])}) 
      AND target.EVT_ACTIVITY_NAME = CONVERT(NVARCHAR(440),DataTable.{QuoteSqlIdentifier(userColumnNames[1])})  
      AND target.EVT_START_TIME = CONVERT(DATETIME,DataTable.{QuoteSqlIdentifier(userColumnNames[2])})
{additionalJoinConditions})";

      // The deletion change table is dropped if present and rebuilt from the -1 rows. It keeps
      // their cost and existing attribute values under model attribute names.
      var deletedEventsDataTableCreation = deletedEventsDataTableId != 0 ? $@"
IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'PA_INTEGRATION_DATA_{deletedEventsDataTableId}')) 
BEGIN
  DROP TABLE PA_INTEGRATION_DATA_{deletedEventsDataTableId};
END;


SELECT 
   IDA_ID = IDENTITY(BIGINT,1,1) --BIGINT IDENTITY NOT NULL PRIMARY KEY
  ,EVT_CASE_NAME AS CASEID
  ,EVT_ACTIVITY_NAME AS EVENTTYPE
  ,EVT_START_TIME AS STARTTIME
  ,EVT_COST AS COST
  {newEventAttributesSelectValues}
  INTO  PA_INTEGRATION_DATA_{deletedEventsDataTableId}
    FROM  #TempEventTable
      WHERE DbAction = -1;" : "";

      // The added change table is rebuilt from the +1 rows, taking attribute columns from the
      // joined data table row. No cost column is written.
      var addedEventsDataTableCreation = addedEventsDataTableId != 0 ? $@"
IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WITH (READUNCOMMITTED) WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'PA_INTEGRATION_DATA_{addedEventsDataTableId}')) 
BEGIN
  DROP TABLE PA_INTEGRATION_DATA_{addedEventsDataTableId};
END;

SELECT
   IDA_ID = IDENTITY(BIGINT,1,1) --BIGINT IDENTITY NOT NULL PRIMARY KEY
  ,EVT_CASE_NAME AS CASEID
  ,EVT_ACTIVITY_NAME AS EVENTTYPE
  ,EVT_START_TIME AS STARTTIME
  {newEventAttributesTableColumnNames}
  {newEventAttributesSelect}
  INTO PA_INTEGRATION_DATA_{addedEventsDataTableId}
    FROM  #TempEventTable AS EVENTS
      {datatableJoin}
      WHERE DbAction = 1;" : "";

      // The attribute table is joined only when the model has attributes. Otherwise the EA_VALUE
      // columns above are also empty.
      var eventAttributeJoinCondition = attributeTypes.Any() ? $"LEFT OUTER JOIN {attributeTableName} WITH (NOLOCK) ON {attributeTableName}.EA_EVENT_ID = EVENTS.EVT_ID" : "";


      // With SkipImport, the MERGE still runs and the change tables are still written. PA_EVENT
      // rows are not deleted, and the added events are not imported.
      bool skipImport = Functions.GetParameterValue<bool>(parameters, "SkipImport");

      var deleteStatement = !skipImport ? @"
DELETE E FROM PA_EVENT AS E
  LEFT OUTER JOIN #TempEventTable AS T
     ON T.EVT_ID = E.EVT_ID
       WHERE T.DbAction = -1" : "";

      // The batch limits the scan to the model's min/max event and case ids, and copies the
      // model's events into #TempEventTable with DbAction 0. The MERGE then sets -1 on existing
      // events that have no source match, and inserts source rows with no match as DbAction 1.
      // Only -1 rows carry real PA_EVENT ids, so only those can be deleted.
      var sql = $@"
DECLARE @minEventId BIGINT, @maxEventId BIGINT;
DECLARE @minCaseId BIGINT, @maxCaseId BIGINT;

SELECT @minEventId = MIN(EVT_ID), @maxEventId = MAX(EVT_ID)
FROM {"PA_EVENT"}
WHERE 
  EVT_MODEL_ID = {modelId}

SELECT @minCaseId = MIN(CAS_ID), @maxCaseId = MAX(CAS_ID)
FROM PA_CASE
WHERE 
  CAS_MODEL_ID = {modelId}

SELECT 
  [EVT_ID]
 ,[EVT_START_TIME]
 ,[EVT_COST]
 ,CAS_NAME AS EVT_CASE_NAME
 ,ACT_NAME AS EVT_ACTIVITY_NAME
 ,0 AS DbAction
{eventAttributesTableColumnNames}
INTO #TempEventTable
FROM 
  {"PA_CASE"} WITH (NOLOCK)
    LEFT OUTER JOIN {"PA_EVENT"} AS EVENTS WITH (NOLOCK) ON
      EVT_ID >= @minEventId AND EVT_ID <= @maxEventId AND CAS_ID = EVT_CASE_ID
      LEFT OUTER JOIN {"PA_ACTIVITY"} WITH (NOLOCK) ON
      EVT_ACTIVITY_ID = {"PA_ACTIVITY"}.ACT_ID
{eventAttributeJoinCondition}
  
WHERE 
  (EVT_ID IS NOT NULL) AND 
  CAS_ID >= @minCaseId AND CAS_ID <= @maxCaseId 
  AND 
  CAS_MODEL_ID = {modelId} 

CREATE NONCLUSTERED INDEX TempEventTable_START_TIME ON #TempEventTable
(
	EVT_START_TIME ASC
)
INCLUDE (EVT_CASE_NAME,	EVT_ACTIVITY_NAME)
 WITH (IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF);


MERGE #TempEventTable AS target
{mergeFromStatement}

-- WHEN MATCHED THEN -- SKIP

  WHEN NOT MATCHED BY SOURCE THEN -- DELETE
    UPDATE SET target.DbAction = -1

  WHEN NOT MATCHED BY TARGET THEN  
    INSERT (DbAction, EVT_CASE_NAME, EVT_ACTIVITY_NAME, EVT_START_TIME, EVT_ID)
      VALUES (1, CONVERT(NVARCHAR(440),{QuoteSqlIdentifier(userColumnNames[0])}), CONVERT(NVARCHAR(440),{QuoteSqlIdentifier(userColumnNames[1])}), CONVERT(DATETIME,{QuoteSqlIdentifier(userColumnNames[2])}), IDA_ID );  

CREATE NONCLUSTERED INDEX TempEventTable_DbAction ON #TempEventTable ( DbAction ASC )
 WITH (IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF);

-- DELETE DbAction = -1 
{deleteStatement}
{deletedEventsDataTableCreation}

-- ADD Dbaction = 1 
{addedEventsDataTableCreation}
";
      var command = operation.CreateCommand(sql, CommandType.Text, 10000);

      Func<SqlCommand, ProjectIdContainer> procedure = sqlCommand =>
      {
        sqlCommand.ExecuteNonQuery();
        return null;
      };

      using (var timer = new DebugTimer())
      {
        // #TempEventTable belongs to the SQL session, so sql2 below must run through this same
        // operation's connection.
        SqlDatabaseOperationBase.SqlCommandWrapper(command, procedure);

        // log the deletion
        if (deletedEventsDataTableId != 0 || addedEventsDataTableId != 0)
        {
          // Change table updates are recorded through an integration operation built on the
          // current one, with the user id and local time.
          using (var db = new Integration.SqlDatabaseOperation(operation, SessionManager))
          {
            if (deletedEventsDataTableId != 0)
            {
              ((Integration.SqlCore)Integration).OnImportFinished(db, deletedEventsDataTableId, $"{DateTime.Now} \t" +
              $"User id: {SessionManager.CurrentUserId} \t" +
              $"Incremental loading deleted events updated.");
            }

            if (addedEventsDataTableId != 0)
            {
              ((Integration.SqlCore)Integration).OnImportFinished(db, addedEventsDataTableId, $"{DateTime.Now} \t" +
              $"User id: {SessionManager.CurrentUserId} \t" +
              $"Incremental loading added events updated.");
            }

          }
        }

        // Commits the deletions and change tables before any events are added.
        operation.Commit(false);

        writeToLogAction("Merge, event deletion and change datatable creation completed. " + timer.GetElapsedTimeString(), ErrorCode.Info);
      }

      if (skipImport)
      {
        writeToLogAction("Model modification skipped", ErrorCode.Info);
        return;
      }

      #region Collect event attribute values for import

      // Reads the rows marked as added, with known attributes under their model names and new
      // attribute columns, both taken from the data table.
      var sql2 = $@"
SELECT 
   EVT_CASE_NAME AS CASEID
  ,EVT_ACTIVITY_NAME AS EVENTTYPE
  ,EVT_START_TIME AS STARTTIME
  {newEventAttributesColumnNames}
  {newEventAttributesSelect}
  FROM  #TempEventTable AS EVENTS
    {datatableJoin}
  WHERE DbAction = 1;";

      var command2 = operation.CreateCommand(sql2, CommandType.Text, 10000);

      // The added rows are streamed into a nested Importer call. That call gets only
      // TargetModelId, so Importer falls back to its default ImportMode and contextIds is null.
      Func<SqlCommand, ProjectIdContainer> procedure2 = sqlCommand =>
      {
        //Apply changes
        var importParameters = new Dictionary<string, string>()
        {
          { "TargetModelId", modelId.ToString(CultureInfo.InvariantCulture) },
        };

        using(var reader = sqlCommand.ExecuteSynchronousStackReader())
        {
          return Importer(importParameters,
            operation2 =>
            {
              operation2.SqlImportEvents(reader, importParameters);
            });
        }
      };

      SqlDatabaseOperation.SqlCommandWrapper(command2, procedure2);

      operation.Commit(false);

      #endregion
    }
    /// <summary>
    /// Escapes a name for use inside T-SQL brackets by doubling each closing bracket. For example,
    /// "a]b" becomes "[a]]b]".
    /// </summary>
    private static string QuoteSqlIdentifier(string name)
    {
      return "[" + name.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// An integration table must belong to a project, and the current user needs Write permission
    /// on that project.
    /// </summary>
    private void ValidateTablePermissions(SqlImportDatabaseOperation operation, int tableId)
    {
      var projectId = operation.GetProjectIdForIntegrationTableId(tableId);
      if (projectId == null)
      {
        throw UnauthorizedAccess.Make();
      }

      SessionManager.CheckUserPermission(new[] { PermissionType.Write },
        ModelViewId.CreateForProject(projectId));
    }

    /// <summary>
    /// A null table returns null without doing anything. If the metadata database is not SQL
    /// Server, the rows go to ImportToDataTables instead of Importer.
    /// </summary>
    public virtual ProjectIdContainer Import(SimpleDataTable events, IDictionary<string, string> parameters = null)
    {
      if(events == null)
      {
        return null;
      }
      if (!IsSqlServerMetadataDatabase) return ImportToDataTables(events, parameters);

      using (new DebugTimer())
      {
        return Importer(parameters, operation =>
        {
          ProgressHelper.AdvanceProgress(1);

          // The per-mode import runs inside ExecuteDeadlockingAction on the operation that
          // Importer supplies.
          operation.ExecuteDeadlockingAction(() =>
          {
            ImportSimpleDataTable(events, parameters, operation);
          });
        });
      }
    }

    /// <summary>
    /// Chooses the per-mode import on the shared operation. ImportMode falls back to 0 when
    /// missing, and unknown modes import nothing.
    /// </summary>
    private void ImportSimpleDataTable(SimpleDataTable table, IDictionary<string, string> parameters, SqlImportDatabaseOperation operation)
    {
      // Check which data should be imported
      var importMode = (ImportMode)Functions.GetParameterValue<int>(parameters, "ImportMode");
      switch(importMode)
      {
      case ImportMode.Events:
        // Import events
        operation.ImportEvents(table);
        break;
      case ImportMode.CaseData:
        // Import case data
        operation.ImportCaseExtraData(table);
        break;
      case ImportMode.Table:
        // Table rows go to the integration layer under the operation's ProjectId, or 0 when unset.
        // The returned table id is stored on the operation.
        operation.TableId = ((Integration.SqlCore)Integration).ImportRows(operation, operation.ProjectId.GetValueOrDefault(), table, parameters);
        break;
      default:
        return;
      }
    }

    /// <summary>
    /// Resolves the import target. It returns true after creating a new empty model when no model
    /// id is given. It returns false after checking an existing model and storing its ids on the
    /// operation.
    /// </summary>
    private bool InitializeModelForEventImport(SqlDatabaseOperation operation, IDictionary<string, string> parameters, ModelViewId contextIds, out ModelViewId defaultViewId, out ModelConfiguration modelConfiguration)
    {
      var modelId = contextIds?.ModelId ?? Functions.GetParameterValue<int>(parameters, "TargetModelId");
      var requestedModelId = modelId;

      // A model id of 0 means a new model is created in TargetProjectId.
      if(modelId == 0)
      {
        // Check required parameters.
        var projectId = contextIds?.ProjectId ?? Functions.GetParameterValue<int>(parameters, "TargetProjectId");

        // A project that cannot be accessed maps to 0 and is rejected. For example, id 5 becomes
        // 0, and 0 ≠ 5 throws. A project id of 0 passes and creates the model with no project.
        var accessibleProjectId = ValidateAccessibleProjectId(projectId) ?? 0;
        if(accessibleProjectId != projectId)
        {
          throw UnsupportedOperation.Make($"Invalid ProjectId: {projectId}.", "Invalid ProjectId");
        }

        // Empty project and model with given name.
        var modelName = Functions.GetParameterValue(parameters, "ModelName", "Unnamed");
        var dataSourceTypeParameter = Functions.GetParameterValue(parameters, "DataSourceType", "Datatable");
        // DataSourceType "Database" gives a model with no configuration. Any other value marks
        // both cases and events as datatable sources.
        var configurationJson = dataSourceTypeParameter == "Database"
          ? null
          : @"{
  ""DataSource"": {
    ""Cases"": {
      ""DataSourceType"": ""datatable""
    },
    ""Events"": {
      ""DataSourceType"": ""datatable""
    }
  }
}";
        // The configuration returned is parsed from this JSON, not read back from the created
        // model. A null result becomes an empty configuration.
        modelConfiguration = ModelConfiguration.GetConfigurationFromJson(configurationJson) ?? new ModelConfiguration();
        // Overwrite defaults to an empty string, and ProjectName defaults to the model name.
        defaultViewId = CreateEmptyModel(operation, modelName, 
          accessibleProjectId != 0 ? accessibleProjectId : default(long?),
          Functions.GetParameterValue(parameters, "Overwrite", ""),
          Functions.GetParameterValue(parameters, "ProjectName", modelName),
          configurationJson);

        return true;
      }

      // When the parameters say the id is a view id, it is mapped to its model id before
      // permission checks.
      if(GenericModel.GetIdTypeFromParameters(parameters) == GenericModel.IdType.Filter)
      {
        requestedModelId = GetModelIdForViewId(modelId);
      }

      // The user needs both Write and ImportData on the model before anything else is checked.
      SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Write, PermissionType.ImportData },
        ModelViewId.CreateForModel(requestedModelId));

      var importMode = (ImportMode)Functions.GetParameterValue<int>(parameters, "ImportMode");
      // Also returns the model's stored configuration, which ImporterIncremental uses to refuse
      // datatable-backed models.
      operation.CheckModelCompatibilityVersionAndSupportOfModelDataChange(requestedModelId, importMode, out modelConfiguration);

      // The model's project must be accessible. Otherwise the model id is rejected.
      var targetProjectId = operation.GetProjectIdForModelId(requestedModelId) ?? 0;
      var accessibleProjectId2 = ValidateAccessibleProjectId(targetProjectId) ?? 0;
      if(accessibleProjectId2 != targetProjectId)
      {
        throw UnsupportedOperation.Make($"Invalid ModelId: {requestedModelId}.", "Invalid ModelId");
      }

      // These operation fields are what IncrementalImportAction and ImportSimpleDataTable read
      // later. The default view is fetched or created for the current user with the default case
      // sample size.
      operation.ModelId = requestedModelId;
      operation.ProjectId = accessibleProjectId2;
      operation.DefaultViewId = operation.GetOrCreateViewForModel(requestedModelId, SessionManager.CurrentUserId, "", DateTime.Now, GetDefaultCaseSampleSize());

      defaultViewId = new ModelViewId(accessibleProjectId2, requestedModelId, operation.DefaultViewId);
      return false;
    }
    #endregion
  }
}
