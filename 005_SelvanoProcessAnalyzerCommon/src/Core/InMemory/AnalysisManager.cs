/*
 * Turns request parameter dictionaries into analysis results of the KPI, path, data table, script
 * run and script log report types, and also evaluates single expressions and expression queries. A
 * request goes through GetAnalysis, which resolves the parameters and ids and then runs on a fresh
 * PaContext with the caller's session restored. It then passes through a permission check, the
 * optional result cache in GetAnalysisResultFromCache and the per-type generator chosen in
 * GenerateAnalysis, before the pretty selection, parameter stamping and processing log steps.
 * In-memory generators run inside GetAnalysisWrapper, which shares three counters and a manual
 * reset event on this instance to track concurrent analyses and to hold new ones back during
 * out-of-memory recovery. KPI and expression queries build a calculation context over an event
 * log, a model data source or a generic context, and multi-query configurations run each sub-query
 * separately and union the results.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Sql;
using Selvano.Utils.Instrumentation.KpiAnalysis;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using static Selvano.ProcessAnalyzer.Common.Sql.Entities.PaContext;
using Functions = Selvano.Utils.Functions;
using ModelDataSourceTypes = Selvano.ProcessAnalyzer.Common.CoreObject.Model.DataSourceTypes;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
  /// <summary>
  /// Apart from the concurrency counters and gate below, the class keeps no state of its own
  /// between calls; models, caches, sessions and the other managers are all reached through the
  /// injected InMemoryCore.
  /// </summary>
  public class AnalysisManager
  {
    private readonly InMemoryCore _inMemoryCore;
    /// <summary>
    /// Incremented by GetAnalysisWrapper after it passes the gate, while analysisCompletedCounter
    /// is incremented in its finally block. The difference between the two is the number of
    /// analyses in flight, which is used in progress messages and in the wait loop of
    /// HandleOutOfMemoryException.
    /// </summary>
    private volatile int analysisStartCounter;
    private volatile int analysisCompletedCounter;
    /// <summary>
    /// Counts the out-of-memory recoveries that currently hold the gate closed.
    /// HandleOutOfMemoryException increments it, and the wrapper call that set blockAnalysis
    /// decrements it in its finally block. The gate reopens only when it drops back to zero.
    /// </summary>
    private volatile int analysisBlockCounter;
    /// <summary>
    /// Created signaled, so analyses start freely. HandleOutOfMemoryException resets it, which
    /// makes new GetAnalysisWrapper calls wait at WaitOne until the last blocking call sets it
    /// again.
    /// </summary>
    private readonly ManualResetEvent analysisAllowed = new ManualResetEvent(true);

    public AnalysisManager(InMemoryCore inMemoryCore)
    {
      _inMemoryCore = inMemoryCore;
    }

    /// <summary>
    /// Public entry point for a single analysis. It resolves the parameters and ids, then inside
    /// one database operation it checks model access, generates the result (possibly from the
    /// cache) and decides whether model information stays on the result. It then stamps ids, the
    /// database id and the operation id and writes the processing log. The timer started here is
    /// the one whose elapsed time ends up in the processing log.
    /// </summary>
    public GenericAnalysis GetAnalysis(IDictionary<string, string> origParameters, EventLog eventLog = null)
    {
      using (var timer = new DebugTimer("", true, nameof(GetAnalysis)))
      {
        var parameters = GetAnalysisParameters(origParameters, out var analysisType, out var boundToModel, out var ids);
        // A supplied event log overrides the ids resolved from the parameters, so the permission
        // check, the cache key and the generation all use that log's model and view.
        if (eventLog != null)
          ids = eventLog.ModelViewId;

        var analysisName = $"{nameof(GetAnalysis)}: {analysisType}";

        return ExecuteDatabaseOperation(analysisName, dbContext =>
        {
          // The pattern is true both when ids is null and when it has no model id, so a
          // model-bound request without a resolved model is refused before any model data is read.
          if (boundToModel && ids is not { ModelId: not null })
            throw UnauthorizedAccess.Make($"You don't have permissions to model (user id: {_inMemoryCore.SessionManager.CurrentUserId})");

          Model modelInformation = boundToModel ? _inMemoryCore.ModelManager.GetModelInformation(ids.ModelId.Value) : null;
          // Object counts come from the supplied event log's model information when there is one,
          // and otherwise from the model loaded above. They stay null for a non-model-bound
          // request without an event log.
          ObjectCounts objectCounts = (eventLog != null ? eventLog.ModelInformation : modelInformation)?.GetObjectCounts();

          GenericAnalysis result = GetSingleAnalysis(dbContext, ids, objectCounts, boundToModel, parameters, eventLog);

          // Prefers a copy of the model information that the generator attached
          // (GetAnalysisWrapper copies it from the event log it used), and falls back to the model
          // loaded here.
          Model modelInformationForResult = result.ModelInformation?.CreateCopy() ?? modelInformation;
          if (result.Parameters.TryGetValue("AnalysisResultId", out var idContents))
            Log.WriteLogEntry($"Finalizing analysis result for analysis id {idContents ?? "<undefined>"}", ErrorCode.Debug, nameOfCaller: nameof(GetAnalysis));

          // Model information is returned only when IncludeModelInformation is true; the parameter
          // defaults to false. For example, a KPI request without that parameter gets
          // ModelInformation set to null even though GetAnalysisWrapper attached it.
          if (modelInformationForResult != null && parameters.GetParameterValue("IncludeModelInformation", false))
          {
            if (ids.ModelId == null || !boundToModel)
              Log.WriteLogEntry("Attempted to get model information while generating analysis without specifying model", ErrorCode.Warning, nameOfCaller: nameof(GetAnalysis));
            else
            {
              // The default view id always comes from the model loaded in this call when there is
              // one, replacing whatever the generator's copy carried.
              if (modelInformation != null)
                modelInformationForResult.DefaultViewId = modelInformation.DefaultViewId;

              result.ModelInformation = modelInformationForResult;
            }
          }
          else
            result.ModelInformation = null;

          // The model information is passed on even when it was not attached to the result, so
          // WriteProcessingLog can use it without loading the model again.
          OnAnalysisCreated(dbContext, modelInformationForResult, result, timer, objectCounts, boundToModel, _inMemoryCore.SessionManager.CurrentUserId, ids, analysisType);

          return result;
        });
      }
    }

    /// <summary>
    /// Non-model-bound variant that hands the result table to resultReadingAction instead of
    /// returning an analysis object. Only data table analyses are accepted, and the id and database
    /// parameters are added only when the reader path reports success.
    /// </summary>
    internal void GetNonModelBoundAnalysisWithReaderAction(IDictionary<string, string> origParameters, Action<SimpleDataTable> resultReadingAction)
    {
      using (new DebugTimer("", true, nameof(GetNonModelBoundAnalysisWithReaderAction)))
      {
        var parameters = GetAnalysisParameters(origParameters, out var analysisType, out var boundToModel, out var ids);
        if (GetSingleNonModelBoundGetWithReaderAction(ids, parameters, resultReadingAction))
          OnAnalysisUpdateParameters(ids, parameters);
      }
    }

    /// <summary>
    /// Works on the dictionary returned by Functions.GetSafeParameters, while id resolution reads
    /// origParameters. It returns the analysis type, whether the type is bound to a model, and the
    /// sanitized ids, which may be null.
    /// </summary>
    private Dictionary<string, string> GetAnalysisParameters(IDictionary<string, string> origParameters, out AnalysisType analysisType, out bool boundToModel, out ModelViewId idsResult)
    {
      var parameters = Functions.GetSafeParameters(origParameters);

      analysisType = parameters.GetAnalysisTypeFromParameters();

      boundToModel = analysisType.IsAnalysisBoundToModel(parameters, out var optionalUserAccessCheck);

      // If model access check is optional, don't invoke CheckUserPermissionToViewModel as it may result in LoginAsAuthenticatedButNotAuthorizedUserException that would be logged separately
      var checkModel = !optionalUserAccessCheck | boundToModel;

      var ids = _inMemoryCore.SanitizeModelViewId(null, origParameters, boundToModel, checkModel);

      // Writing the resolved ids back into the parameters lets the generators, the cache key and
      // the pretty selection all see the same model and view ids.
      ids?.AddIdsToParameterContainer(parameters);

      idsResult = ids;

      return parameters;
    }

    /// <summary>
    /// Builds a readable form of the current object selection. The object name cache is loaded only
    /// when there is a model id and the selection is not empty, so an empty selection costs no
    /// model lookup.
    /// </summary>
    private string GeneratePrettySelection(PaContext dbContext, ModelViewId ids, IDictionary<string, string> parameters)
    {
      var selection = GetObjectSelection(ids, parameters, ids => _inMemoryCore.GetDefaultProcessStarterActivityId(dbContext, ids));
      return selection.ToPrettyDictionary(Translator.GetTranslator(parameters), ids is { ModelId: not null } && !selection.IsEmpty() ? _inMemoryCore.GetObjectNameCache(dbContext, ids.ModelId.Value) : null).ToStringWithEncodedContent();
    }

    /// <summary>
    /// A RootEventType of 0 counts as unset. The default process starter activity is looked up
    /// through the callback only when activity paths exist and the root is still 0; otherwise the
    /// callback is never invoked.
    /// </summary>
    public ObjectSelection GetObjectSelection(ModelViewId ids, IDictionary<string, string> parameters, Func<ModelViewId, long> getDefaultProcessStarterActivityIdFunc)
    {
      var selection = new ObjectSelection(parameters);
      if (selection.ActivityPaths != null && selection.ActivityPaths.Any() && selection.RootEventType == 0)
        selection.RootEventType = getDefaultProcessStarterActivityIdFunc.Invoke(ids);
      return selection;
    }


    /// <summary>
    /// The analysis type is read from the parameters again rather than passed in. GetSingleAnalysis
    /// ignores the returned value, while GetSingleNonModelBoundGetWithReaderAction switches on it
    /// and passes boundToModel false, which skips the permission check.
    /// </summary>
    private AnalysisType OnCreatingAnalysis(ModelViewId ids, bool boundToModel, IDictionary<string, string> parameters)
    {
      var analysisType = parameters.GetAnalysisTypeFromParameters();

      // Model-bound analyses require read permission on the model, as its event log does.
      if (boundToModel)
        _inMemoryCore.SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Read }, ids);

      return analysisType;
    }

    /// <summary>
    /// Adds the pretty selection and passes a null analysis through unchanged. Because
    /// GetSingleAnalysis calls it after GenerateAnalysis, the selection is computed for every
    /// request, even when the result came from the cache.
    /// </summary>
    private GenericAnalysis OnAnalysisCreated(GenericAnalysis analysis, PaContext dbContext, ModelViewId ids , IDictionary<string, string> parameters)
    {
      if (analysis != null)
      {
        analysis.PrettySelection = GeneratePrettySelection(dbContext, ids, parameters);
      }
      return analysis;
    }


    /// <summary>
    /// Everything inside the lambda runs only when there is no usable cached result, or when
    /// caching does not apply. Reassigning the captured parameters variable inside it changes only
    /// what the generator sees, not the dictionary GetAnalysisResultFromCache already holds for
    /// building the cache key.
    /// </summary>
    private GenericAnalysis GenerateAnalysis(AnalysisType analysisType, PaContext dbContext, ModelViewId ids, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog)
    {
      GenericAnalysis result = GetAnalysisResultFromCache(analysisType, ids, parameters, () =>
      {
        parameters = Functions.GetSafeParameters(parameters);
        // Must be removed from cached analysis result.
        parameters.Remove("AnalysisProcessorCore");
      
        ProgressHelper.AddMessage($"Generating analysis of type {analysisType}");

        using var timer = new DebugTimer("", true, nameof(GenerateAnalysis));
        GenericAnalysis analysisResult;
        switch (analysisType)
        {
          case AnalysisType.KPI:
            // Calls the uncached KPI variant because this code already runs inside the result
            // cache. The event log function ignores the configuration and always yields the log
            // passed in, which may be null.
            analysisResult = GetKPIAnalysisWithoutResultCache(dbContext, ids, objectCounts, new KpiAnalysisSettings(Functions.GetSafeParameters(parameters), false), _ => eventLog);
            break;
          case AnalysisType.Path:
            analysisResult = GetPathAnalysis(dbContext, ids, objectCounts, parameters, eventLog);
            break;
          case AnalysisType.DataTable:
            analysisResult = _inMemoryCore.DataTableManager.GetDataTableAnalysis(dbContext, parameters);
            break;
          case AnalysisType.RunScript:
            analysisResult = _inMemoryCore.ScriptManager.GetRunScriptAnalysis(analysisType, parameters);
            break;
          case AnalysisType.ScriptLogReport:
            analysisResult = GetScriptLogReportAnalysis(dbContext, parameters);
            break;
          default:
            var msg = $"Unknown analysis type '{analysisType}'.";
            throw UnsupportedOperation.Make(msg, msg);
        }

        // Acts only as a fallback: GetAnalysisWrapper already sets this parameter to the manager's
        // own type name, so InMemoryCore is written only for generators that did not run through
        // the wrapper.
        if (!analysisResult.Parameters.ContainsKey("AnalysisProcessorCore"))
          analysisResult.Parameters["AnalysisProcessorCore"] = nameof(InMemoryCore);

        // Set inside the generator, so a cached result keeps the id of the run that produced it.
        // GetAnalysisKey strips AnalysisResultId, so the value never affects cache lookup.
        var analysisResultId = analysisResult.Parameters["AnalysisResultId"] = analysisResult.Id.ToString("N");

        ProgressHelper.AddMessage($"Generation of analysis of type {analysisType} having id {analysisResultId} completed. {timer.GetElapsedTimeString()}");
        return analysisResult;
      });
      return result;
    }

    /// <summary>
    /// Returns a cached result when result caching is enabled and the analysis is bound to a model;
    /// otherwise it simply runs the generator. The loop retries the lookup when CacheGet throws a
    /// thread interruption or an OperationAborted fault before this call's own generator has
    /// started.
    /// </summary>
    private GenericAnalysis GetAnalysisResultFromCache(AnalysisType analysisType, ModelViewId ids, IDictionary<string, string> parameters, Func<GenericAnalysis> generatorFunc)
    {
      var safeAnalysisSettings = new AnalysisSettings(parameters);

      var boundToModel = analysisType.IsAnalysisBoundToModel(parameters, out _);

      GenericAnalysis result;

      if (!safeAnalysisSettings.EnableResultCaching || !boundToModel)
        return generatorFunc();

      // Set only by the cache factory, so it stays false when the value was served from the cache.
      // It is not reset between loop iterations.
      bool cacheCheckDone = false;
      while (true)
      {
        try
        {
          // The key is rebuilt on each attempt. Because building it reads the current user and the
          // model's event log key suffix, a retry uses up-to-date values.
          var analysisResultCacheKey = GetAnalysisKey(analysisType, ids, parameters);
          // Was result found from cache
          result = _inMemoryCore.CoreCache.CacheGet(CoreCache.CacheTypes.AnalysisResults, analysisResultCacheKey, () =>
          {
            cacheCheckDone = true;

            return generatorFunc();
          });

          // A cached KPI result computed with SqlSingleLoading is valid only while the data table
          // cache still matches the result's AnalysisTime. If it does not, the entry is removed
          // and the method calls itself again, with a fresh cacheCheckDone flag, to generate a new
          // result.
          if (!cacheCheckDone && analysisType == AnalysisType.KPI)
          {
            var kpiSettings = new KpiAnalysisSettings(Functions.GetSafeParameters(parameters), false);
            var kpiConfiguration = kpiSettings.GetConfigurationAndProcessingRequirements(out _, out _);
            if (kpiConfiguration.ProcessingMethod == AnalysisConfiguration.ProcessingMethodType.SqlSingleLoading && !_inMemoryCore.DataTableManager.VerifyDataTableCache(ids, result.AnalysisTime))
            {
              _inMemoryCore.CoreCache.RemoveCachedItem(analysisResultCacheKey);
              return GetAnalysisResultFromCache(analysisType, ids, parameters, generatorFunc);
            }
          }
            
          // Both newly generated and cached results are handed out as a shallow copy rather than
          // the instance the cache holds.
          result = result.MakeShallowCopy();
        }
        catch (ThreadInterruptedException e)
        {
          // Once this call's own generator has run, an interruption means the user cancelled.
          // Before that point the interruption is not treated as this call's failure, and the
          // lookup is tried again.
          if (cacheCheckDone)
          {
            Log.WriteLogEntry("ThreadInterruptedException caught. " + e.Message, ErrorCode.Verbose);
            throw OperationAborted.Make("Operation was cancelled by a user.");
          }
          continue;
        }
        catch (FaultException<OperationAborted> e)
        {
          // A user-cancel abort is always rethrown. Any other abort is rethrown only when this
          // call's own generator ran; otherwise the loop tries again.
          if (cacheCheckDone || e.Detail.ExceptionCode == ExceptionCodes.UserCancel)
          {
            throw;
          }
          continue;
        }
        break; // break continue-until-success-loop
      }

      // Serving or producing a result for a model also touches that model's event log cache entry.
      if (ids.ModelId != null)
      {
        var modelCacheKey = CoreCache.GetModelEventLogCacheKey(ids.ModelId.Value);
        _inMemoryCore.CoreCache.CacheTouch<Model>(modelCacheKey);
      }
      return result;
    }

    /// <summary>
    /// Supports only data table analyses. Any other type raises UnsupportedOperation before any
    /// data is read.
    /// </summary>
    private bool GetSingleNonModelBoundGetWithReaderAction(ModelViewId ids, IDictionary<string, string> parameters, Action<SimpleDataTable> resultHandlingAction)
    {
      using var timer = new DebugTimer("", true, nameof(GetSingleNonModelBoundGetWithReaderAction));
      var analysisType = OnCreatingAnalysis(ids, false, parameters);
      switch (analysisType)
      {
        case AnalysisType.DataTable:
          return _inMemoryCore.DataTableManager.GetDataTableAnalysisWithReaderAction(parameters, resultHandlingAction);
        default:
          var msg = $"Internal Error: Analysis type '{analysisType}' does not supported(AnalysisWithReaderAction)";
          throw UnsupportedOperation.Make(msg, msg);
      }
    }

    /// <summary>
    /// Resolves the project for the log entry in one of three ways. Model-bound analyses use the
    /// model, loading it if it was not supplied. Data table analyses go through the DataTableId
    /// parameter. Anything else gets no project. With a null dbContext, as in the ETL path, all of
    /// these lookups and the user name lookup are skipped.
    /// </summary>
    private void WriteProcessingLog(PaContext dbContext, GenericAnalysis result, ModelViewId ids, Model model, DebugTimer processingTimer, ObjectCounts objectCounts, AnalysisType analysisType, bool boundToModel, int userId, string userName = null)
    {
      if (result.Parameters.TryGetValue("AnalysisResultId", out var analysisId))
        Log.WriteLogEntry($"Writing processing log for analysis: {analysisId ?? "<undefined>"}", ErrorCode.Debug);
      using var timer = new DebugTimer("", true, nameof(WriteProcessingLog));
      var projectId = (long?)null;
      string projectName = "";
      if (boundToModel && ids.ModelId != null && dbContext != null)
      {
        if (model == null)
          model = _inMemoryCore.ModelManager.GetModelInformation(ids.ModelId.Value);
        projectId = model?.ProjectId;
        projectName = model != null ? _inMemoryCore.GetProjectNameByProjectId(model.ProjectId) : "";
      }
      else if (analysisType == AnalysisType.DataTable && dbContext != null)
      {
        // A missing DataTableId reads as 0, which gives a null project id and an empty project
        // name instead of a database query.
        int dataTableId = result.Parameters.GetParameterValue("DataTableId", 0, true);
        projectId = dataTableId == 0 ? null : dbContext.GetProjectIdForDataTableId(dataTableId);
        projectName = projectId == null || projectId == 0 ? "" : _inMemoryCore.GetProjectNameByProjectId(projectId.Value);
      }
      // The logon name is queried only when the caller gave none and a database context exists;
      // otherwise it ends up as an empty string.
      userName ??= dbContext?.GetUserLogonName(userId);
      userName ??= "";
      // The elapsed time comes from the caller's processing timer, started at the beginning of the
      // request, and not from the local timer, which measures only this logging step.
      result.AddProcessingLog(processingTimer.GetElapsedTime(), ids, model, projectId, projectName, objectCounts, userId, userName);
      ProgressHelper.AddMessage($"WriteProcessingLog completed: '{analysisType}' {timer.GetElapsedTimeString()}.");
    }

    /// <summary>
    /// Wraps a finished script run into an EtlAnalysis. Every analysis the script produced is kept,
    /// but a processing log entry is written only for EtlReport entries, with no database context,
    /// empty object counts and the given user name. A null or empty analysis list yields an
    /// EtlAnalysis without analyses.
    /// </summary>
    internal EtlAnalysis GetEtlAnalysis(SandboxScript script, ModelViewId contextIds, string scriptText, IDictionary<string, string> parameters, DebugTimer timer, int userId, string userName, long? operationId)
    {
      var analyses = new List<GenericAnalysis>();
      EtlAnalysis result;
      if (script.Analyses != null && script.Analyses.Any())
      {
        foreach (var passedAnalysis in script.Analyses)
        {
          if (passedAnalysis.Type == AnalysisType.EtlReport)
            WriteProcessingLog(null, passedAnalysis, contextIds, null, timer, new ObjectCounts(), AnalysisType.EtlReport, false, userId, userName);

          analyses.Add(passedAnalysis);
        }

        result = new EtlAnalysis(_inMemoryCore, scriptText: scriptText, analyses: analyses);
      }
      else
        result = new EtlAnalysis(_inMemoryCore, scriptText: scriptText);
      result.CopyScriptRunData(script);
      if (operationId != null)
        result.Result["OperationId"] = operationId.ToString();
      return result;
    }

    /// <summary>
    /// Runs after generation for GetAnalysis. It stamps the ids and the database id, writes the
    /// processing log and records the operation id. OperationId becomes null when no progress
    /// handler is registered, because the null-conditional call skips ToString.
    /// </summary>
    private void OnAnalysisCreated(PaContext dbContext, Model model, GenericAnalysis result, DebugTimer timer, ObjectCounts objectCounts, bool boundToModel, int userId,
      ModelViewId ids, AnalysisType analysisType)
    {
      if (result == null)
        return;
      OnAnalysisUpdateParameters(ids, result.Parameters);
      WriteProcessingLog(dbContext, result, ids, model, timer, objectCounts, analysisType, boundToModel, userId);
      result.Parameters["OperationId"] = ProgressHelper.Handler?.GetCurrentOperationId().ToString();
    }

    /// <summary>
    /// Adds the model and view ids when known, and always adds the database id of the core.
    /// </summary>
    private void OnAnalysisUpdateParameters(ModelViewId ids, IDictionary<string, string> parameters)
    {
      ids?.AddIdsToParameterContainer(parameters);
      parameters["DatabaseId"] = _inMemoryCore.DatabaseId.ToString();
    }

    /// <summary>
    /// Needs global Write permission. ScriptId is a comma-separated list, for example "12,15",
    /// which becomes ids 12 and 15; a part that is not a number makes Convert.ToInt64 throw.
    /// Without script ids, MinStartTime is required. User ids found in the logs are mapped to
    /// display names before the report rows are written into the analysis contents.
    /// </summary>
    private GenericAnalysis GetScriptLogReportAnalysis(PaContext dbContext, IDictionary<string, string> parameters = null)
    {
      _inMemoryCore.SessionManager.CheckGlobalUserPermission(PermissionType.Write);
      var analysisSettings = new AnalysisSettings(parameters);
      List<long> scriptIds = null;
      var scriptIdsString = parameters.GetParameterValue("ScriptId", "");
      if (!string.IsNullOrEmpty(scriptIdsString))
        scriptIds = scriptIdsString.Split(',').Select(item => Convert.ToInt64(item)).ToList();
      else if (string.IsNullOrEmpty(analysisSettings.MinStartTime))
        throw UnsupportedOperation.Make(
          "Script ids or minimum start time should be defined for the script log report");
      var userIds = Script.GetScriptLogUserIds(dbContext, scriptIds, analysisSettings.MinStartTime,
        analysisSettings.MaxStartTime);
      var userNames = _inMemoryCore.GetUserPublicData(userIds)
                              .ToDictionary(user => user.IdAsInteger, user => user.Name);
      var analysis = new ScriptLogReportAnalysis(_inMemoryCore, parameters);
      Script.WriteScriptLogReportRows(dbContext, analysis.Contents, userNames, scriptIds,
        analysisSettings.MinStartTime, analysisSettings.MaxStartTime);
      return analysis;
    }

    /// <summary>
    /// Runs one in-memory generator under the shared gate and concurrency counters. It makes sure
    /// an event log exists and is preprocessed when one is required, and retries once after an
    /// out-of-memory recovery. The result is tagged with this type's name and with a copy of the
    /// event log's model information.
    /// </summary>
    private GenericAnalysis GetAnalysisWrapper(string analysisName, Func<EventLog, GenericAnalysis> analysisFunc,  PaContext dbContext, ModelViewId ids, ObjectCounts objectCounts, IDictionary<string, string> parameters, 
      EventLog.PreProcessTypes minimumPreProcessTypes, bool applyObjectSelection = true, bool eventLogRequired = true, 
      EventLog eventLog = null)
    {
      // The session is read before the gate wait and applied again afterwards with
      // SetSessionForChildThread, so the analysis runs under the caller's session.
      var savedSession = _inMemoryCore.SessionManager.CurrentSession;
      bool blockAnalysis = false;
      try
      {
        // Blocks here while an out-of-memory recovery holds the gate closed. The start counter is
        // incremented only after passing, but the completed counter is always incremented in the
        // finally block.
        analysisAllowed.WaitOne();
        Interlocked.Increment(ref analysisStartCounter);
        using var timer = new DebugTimer("IM: In-memory calculation", true, nameOfCaller: nameof(GetAnalysisWrapper));
        var analysisType = parameters.GetAnalysisTypeFromParameters();

        _inMemoryCore.SessionManager.SetSessionForChildThread(savedSession);

        var memoryBeforeAnalysis = 0L;

        GenericAnalysis result = null;

        var retry = 0;
        var nameOfCaller = System.Reflection.MethodBase.GetCurrentMethod().GetMethodNameForLogging();
        // retry stays 0 after a successful attempt, which ends the loop.
        // HandleOutOfMemoryException either raises it to allow one more attempt or rethrows.
        do
        {
          try
          {
            // The preprocessing flags are the bitwise union of the request's
            // MinimumPreProcessTypes and the method's own minimum. For example, a request asking
            // for CaseEvents and a method needing Variations preprocess both.
            minimumPreProcessTypes = new AnalysisSettings(parameters).MinimumPreProcessTypes.GetValueOrDefault() | minimumPreProcessTypes;

            // There are three cases. A supplied log is preprocessed in place. A missing but
            // required log is loaded through EventLogManager. When no log is required, null is
            // passed to analysisFunc.
            if (eventLog != null && eventLogRequired)
              eventLog.PreProcess(minimumPreProcessTypes);
            else if (eventLogRequired)
              eventLog = _inMemoryCore.ModelManager.EventLogManager.GetEventLog(dbContext, $"Analysis:{analysisType}", objectCounts, ids, applyObjectSelection, parameters, minimumPreProcessTypes);

            var eventLogInfo = eventLogRequired ? $" for event log {eventLog.Id} (key suffix: {eventLog.EventLogKeySuffix}) having {eventLog.VisibleNumberOfEvents} events and {eventLog.VisibleNumberOfCases} cases." : "";

            // GC.GetTotalMemory(false) does not force a collection, so the before and after
            // figures and their delta in the messages are approximate.
            memoryBeforeAnalysis = GC.GetTotalMemory(false);
            ProgressHelper.AddMessage(nameOfCaller, $"In-memory: Generating analysis of type {analysisType}{eventLogInfo}. # concurrent analyses: {analysisStartCounter - analysisCompletedCounter}. Memory usage: {memoryBeforeAnalysis} bytes.", hideMessage: true);
            result = analysisFunc(eventLog);
            result.Parameters["AnalysisProcessorCore"] = GetType().Name;
            if (eventLog != null)
            {
              result.ModelInformation = eventLog.ModelInformation.CreateCopy();
            }

            retry = 0;
          }
          catch (OutOfMemoryException e)
          {
            blockAnalysis = true;
            HandleOutOfMemoryException(e, ids.ModelId.Value, analysisType, 1, ref retry);
          }
          catch (AggregateException e)
          {
            ProgressHelper.AddMessage(nameOfCaller, "In-memory: AggregateException during " + analysisName + ".", hideMessage: true);
            // AggregateException.Handle throws a new AggregateException holding every inner
            // exception the predicate rejects. The recovery below is therefore reached only when
            // all inner exceptions were out-of-memory ones.
            e.Handle(ex =>
            {
              if (ex is OutOfMemoryException)
              {
                blockAnalysis = true;
                return true;
              }
              return false;
            });
            if (!blockAnalysis)
              throw;

            HandleOutOfMemoryException(e, ids.ModelId.Value, analysisType, 1, ref retry);
          }
        } while (retry != 0);
        var memoryAfterAnalysis = GC.GetTotalMemory(false);
        ProgressHelper.AddMessage(nameOfCaller, $"In-memory: {analysisName} generation completed {timer.GetElapsedTimeString()}. Memory usage: {memoryAfterAnalysis} bytes. Delta: {memoryAfterAnalysis - memoryBeforeAnalysis} bytes. # concurrent analyses: {analysisStartCounter - analysisCompletedCounter}.", hideMessage: true);
        return result;
      }
      finally
      {
        // Only a call that entered out-of-memory recovery decrements the block counter. The gate
        // reopens once no recovery holds it, while the completed counter is incremented on every
        // exit path.
        if (blockAnalysis && Interlocked.Decrement(ref analysisBlockCounter) == 0)
        {
          analysisAllowed.Set();
          ProgressHelper.AddMessage("In-memory: Release block further GetAnalysis.");
        }

        Interlocked.Increment(ref analysisCompletedCounter);
      }
    }

    /// <summary>
    /// Rethrows the original exception with its stack trace once the retry limit is exceeded.
    /// Otherwise it closes the gate, clears the in-memory cache and forces a collection. It then
    /// waits up to 600 × 100 ms, which is 60 seconds, for the other in-flight analyses to finish,
    /// and clears the cache and collects again before the caller retries.
    /// </summary>
    private void HandleOutOfMemoryException(Exception e, long modelId, AnalysisType analysisType, int maxRetryCount, ref int retry)
    {
      if (++retry > maxRetryCount)
      {
        ProgressHelper.AddMessage($"In-memory: Giving up the requested {analysisType} analysis for model {modelId} after {maxRetryCount} retries. There are still {analysisStartCounter - analysisCompletedCounter} analyses being processed.", ErrorCode.Error);
        ExceptionDispatchInfo.Capture(e).Throw();
      }

      analysisAllowed.Reset();
      Interlocked.Increment(ref analysisBlockCounter);
      ProgressHelper.AddMessage($"In-memory: Not enough memory to requested {analysisType} analysis for model {modelId}. Blocking further GetAnalysis requests temporarily and clearing memory cache before retrying. First waiting for {analysisStartCounter - analysisCompletedCounter} concurrent analyses to finish.", ErrorCode.Warning);

      _inMemoryCore.ClearInMemoryCache();
      GC.Collect();
      GC.WaitForPendingFinalizers();
      var timeout = 600;
      // The threshold is 1 because this call has itself been counted as started and not completed,
      // so a difference of 1 means no other analysis is running.
      while (analysisStartCounter - analysisCompletedCounter > 1)
      {
        Thread.Sleep(100);
        if (--timeout < 1)
        {
          ProgressHelper.AddMessage($"In-memory: {analysisStartCounter - analysisCompletedCounter} concurrent analyses still being processed after waiting for them to stop. Retrying own analysis...");
          break;
        }
      }

      // Clearing and collecting a second time releases what the analyses that finished during the
      // wait left in the cache.
      _inMemoryCore.ClearInMemoryCache();
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Turns a thread interruption into an OperationAborted fault with the user-cancel message.
    /// Every other exception passes through unchanged.
    /// </summary>
    private T WrapKpiExceptions<T>(Func<T> func)
    {
      try
      {
        return func();
      }
      catch (ThreadInterruptedException)
      {
        throw OperationAborted.Make("Operation was cancelled by a user.");
      }
    }

    /// <summary>
    /// Cached KPI entry point used by GetCombinedKPIAnalysisAndFiltering and RunExpressionQuery.
    /// The settings object doubles as the parameter dictionary for the cache key.
    /// </summary>
    private GenericAnalysis GetKPIAnalysis(PaContext dbContext, ModelViewId ids, ObjectCounts objectCounts, KpiAnalysisSettings settings, Func<AnalysisConfiguration, EventLog> eventLogFunc)
    {
      var result = GetAnalysisResultFromCache(AnalysisType.KPI, ids, settings, () => GetKPIAnalysisWithoutResultCache(dbContext, ids, objectCounts, settings, eventLogFunc));

      return result;
    }


    /// <summary>
    /// Records KPI instrumentation around one uncached run: the running count goes up and down, and
    /// the duration and memory are recorded. GC.GetAllocatedBytesForCurrentThread counts
    /// allocations on this thread only, so work done on other threads is not included in the memory
    /// figure. The configuration, and with it the event log function, is resolved before the
    /// concurrency gate in GetAnalysisWrapper.
    /// </summary>
    private GenericAnalysis GetKPIAnalysisWithoutResultCache(PaContext dbContext, ModelViewId ids, ObjectCounts objectCounts, KpiAnalysisSettings settings, Func<AnalysisConfiguration, EventLog> eventLogFunc)
    {
      var tags = new KpiAnalysisTags(settings.ContextType, settings.PreferSqlDataFrame, settings.ProjectId, settings.ModelId, settings.ViewId);
      KpiAnalysisInstrumentation.RunningCount.Add(1, tags);
      var allocatedStart = GC.GetAllocatedBytesForCurrentThread();
      var stopwatch = System.Diagnostics.Stopwatch.StartNew();
      try
      {
        var config = InitializeQueryConfiguration(settings, eventLogFunc, out var configurationJson, out var minimumPreProcessTypes, out var eventLog, out var eventLogRequired);

        // Object counts from the selected event log take precedence, and the given counts are
        // copied otherwise.
        objectCounts = eventLog?.ObjectCounts ?? new ObjectCounts(objectCounts);
        // The lambda receives the log GetAnalysisWrapper settled on, which may have been loaded
        // there when none was supplied. The object selection is applied only when no Comparison is
        // requested.
        return GetAnalysisWrapper("KPI analysis", eventLog1 =>
          {
            var analysisData = new Common.Analysis.AnalysisRowData(_inMemoryCore, settings.Translator, AnalysisType.KPI, objectCounts, settings.ToDictionary())
            {
              Contents = WrapKpiExceptions(() => PerformQuery(ids, settings, config, configurationJson, eventLogRequired, minimumPreProcessTypes, eventLog1)?.Collect()),
              Parameters =
              {
                ["Configuration"] = configurationJson,
                ["InitialPreProcessingTypes"] = minimumPreProcessTypes.ToString()
              }
            };
            // Records the preprocessing actually applied to the log, falling back to the requested
            // minimum when no log was used.
            analysisData.Parameters["ActualPreProcessingTypes"] = (eventLog1?.AppliedPreProcessTypes ?? minimumPreProcessTypes).ToString();
            return analysisData;
          }, dbContext, ids, objectCounts, settings, minimumPreProcessTypes, string.IsNullOrEmpty(settings.Comparison), eventLogRequired, eventLog);
      }
      finally
      {
        var allocated = GC.GetAllocatedBytesForCurrentThread();
        KpiAnalysisInstrumentation.RunningCount.Add(-1, tags);
        KpiAnalysisInstrumentation.Duration.Record(stopwatch.ElapsedMilliseconds, tags);
        KpiAnalysisInstrumentation.MemoryUsage.Record(allocated - allocatedStart, tags);
      }
    }

    /// <summary>
    /// Parses the settings into a query configuration together with the minimum preprocessing and
    /// the configuration JSON. The event log function is called with that configuration, so a
    /// filter inside it can pick a filtered log. An event log is required only for the EventLog
    /// context type.
    /// </summary>
    private AnalysisConfiguration InitializeQueryConfiguration(KpiAnalysisSettings settings, Func<AnalysisConfiguration, EventLog> eventLogFunc, out string configurationJsonOut, out EventLog.PreProcessTypes minimumPreProcessTypesOut, out EventLog eventLog, out bool eventLogRequired)
    {
      var minimumPreProcessTypes = EventLog.PreProcessTypes.None;
      string configurationJson = "";
      var config = WrapKpiExceptions(() => settings.GetConfigurationAndProcessingRequirements(out minimumPreProcessTypes, out configurationJson));

      eventLog = eventLogFunc.Invoke(config);
      eventLogRequired = settings.ContextType == CalculationContextType.EventLog;

      minimumPreProcessTypesOut = minimumPreProcessTypes;
      configurationJsonOut = configurationJson;
      return config;
    }

    /// <summary>
    /// Runs a KPI query configuration. A configuration with a Queries array is split into
    /// sub-queries that are unioned with a _QueryId column; any other configuration runs as one
    /// query in a single context.
    /// </summary>
    private IDataFrame PerformQuery(ModelViewId ids, KpiAnalysisSettings kpiSettings, AnalysisConfiguration config, string configurationJson, bool eventLogRequired, EventLog.PreProcessTypes minimumPreProcessTypes, EventLog eventLog, BaseContext parentCalculationContext = null, IDictionary<string, string> scriptRunContextParameters = null)
    {
      // Builds the calculation context for one query, exposes the configuration to it as the
      // read-only variable _query, and evaluates the analysis. The built context is returned
      // through the out parameter so later steps can reuse it.
      IDataFrame CreateContextAndGetAnalysis(KpiAnalysisSettings settings, AnalysisConfiguration configuration, out BaseContext calculationContext)
      {
        var el = eventLog;
        Model model = null;

        // The model is resolved lazily, at most once: from the event log's model information when
        // there is a log, otherwise loaded by model id. It throws when neither is available.
        Model GetModel()
        {
          if (model == null)
          {
            if (el != null)
              model = el.ModelInformation;
            else
            {
              if (ids.ModelId == null)
                throw UnsupportedOperation.Make("Model id required when performing KPI analysis on ModelDataSource context");
              model = _inMemoryCore.ModelManager.GetModel(ids.ModelId.Value);
            }
          }
          return model;
        }

        // An EventLog-context query is switched to the model data source context only when SQL
        // data frames are preferred, the processing method is SqlSingleLoading and both the case
        // and event data sources are data tables.
        bool useModelContext = false;
        if (eventLogRequired && settings.PreferSqlDataFrame && configuration.ProcessingMethod == AnalysisConfiguration.ProcessingMethodType.SqlSingleLoading)
        {
          var dataSource = GetModel().Configuration.DataSource;
          useModelContext = dataSource.Cases?.DataSourceType == ModelDataSourceTypes.DataTable
            && dataSource.Events?.DataSourceType == ModelDataSourceTypes.DataTable;
        }

        // The model context is used for ModelDataSource queries or when the switch above applies.
        // Otherwise the event log context is used when a log exists, and a generic context when
        // none does.
        if (settings.ContextType == CalculationContextType.ModelDataSource | useModelContext)
          calculationContext = BaseContext.CreateCalculationContext(GetModel(), typeof(ModelCalculationContext), settings, null, _inMemoryCore);
        else
          calculationContext = el != null ? el.CreateCalculationContext(typeof(EventLogCalculationContext), settings) : BaseContext.CreateGenericContext(_inMemoryCore);

        calculationContext.EnableFullFunctionality = configuration.ExpressionsEnableFullFunctionality;
        calculationContext.DefaultPreProcessTypes = minimumPreProcessTypes;
        if (scriptRunContextParameters != null)
          calculationContext.RunningContextParameters = new Dictionary<string, string>(scriptRunContextParameters);
        // The comparison log is built only on first access, and it fails on a generic context. The
        // call also replaces el with the log GetEventLogsForComparison returns.
        calculationContext.ComparisonEventLogLazy = new Lazy<EventLog>(() =>
        {
          if (el == null)
            throw UnsupportedOperation.Make("Unable to perform runtime comparison on generic context");
          el = el.GetEventLogsForComparison(_inMemoryCore, null, settings, out var comparisonEventLog, false, minimumPreProcessTypes, false);
          return comparisonEventLog;
        });
        // Script runs pass a parent context, which this context is chained to.
        if (parentCalculationContext != null)
          calculationContext.SetParentContext(parentCalculationContext);

        var configurationObject = (IDictionary<string, object>)JsonConvert.DeserializeObject<object>(configurationJson, new CustomJsonConverter());
        var queryVariable = new Dictionary<string, object> { { "Configuration", configurationObject } };
        var queryValue = Selvano.Utils.Calc.Context.BaseContext.ConvertToReadOnlyValue(queryVariable);
        calculationContext.CreateVariable("_query", queryValue, false);
        return calculationContext.GetAnalysis(configuration, settings);
      }

      // An empty Queries array returns null; the caller's null-conditional Collect then yields
      // null contents.
      if (config is ExpressionQueryConfiguration queryConfiguration && config.Queries != null)
      {
        if (config.Queries.Length == 0)
          return null;
        var includeCollect = queryConfiguration.IncludeCollect;
        // Each sub-query is a deep clone of the whole root configuration with the query merged
        // over it. Arrays are replaced rather than combined, and null values in the query keep the
        // root's value. For example, a root array property with two items and a query giving one
        // item for the same property yields one item.
        var rootMergeVariable = JObject.FromObject(queryConfiguration);

        var resultDataFrameItems = new List<IDataFrame>();

        long queryId = 0;
        BaseContext lastCalculationContext = null;
        bool sqlDataFrameUsed = false, rowDataFramesUsed = false;

        bool expressionsHaveSameColumns = true;

        ExpressionQueryConfiguration lastExpressionQueryConfiguration = null;
        foreach (var query in rootMergeVariable["Queries"].OrEmptyIfNull())
        {
          var safeConfiguration = (JObject)rootMergeVariable.DeepClone();
          safeConfiguration.Merge(query, new JsonMergeSettings()
          {
            MergeArrayHandling = MergeArrayHandling.Replace,
            MergeNullValueHandling = MergeNullValueHandling.Ignore
          });

          var subQueryConfiguration = JsonConvert.DeserializeObject<ExpressionQueryConfiguration>(safeConfiguration.ToString());

          // A sub-query without its own processing method inherits the root one.
          if (!subQueryConfiguration.ProcessingMethod.HasValue)
            subQueryConfiguration.ProcessingMethod = config.ProcessingMethod;
          // A sub-query collects its own result only when it aggregates others. The root's
          // IncludeCollect, saved earlier, decides how the union is collected.
          subQueryConfiguration.IncludeCollect = subQueryConfiguration.AggregateOthers == true;

          if(expressionsHaveSameColumns && lastExpressionQueryConfiguration != null)
            expressionsHaveSameColumns = lastExpressionQueryConfiguration.HasSameColumns(subQueryConfiguration);

          var subQuerySettings = new KpiAnalysisSettings(subQueryConfiguration);
          var toAdd = CreateContextAndGetAnalysis(subQuerySettings, subQueryConfiguration, out lastCalculationContext);

          // Each result gets a _QueryId column holding the zero-based position of its sub-query,
          // so the third query's rows carry 2. SQL frames get it as an expression column, and row
          // tables get the value appended to every row.
          if (toAdd is SqlDataFrame sqlAdd)
          {
            sqlDataFrameUsed = true;
            toAdd = sqlAdd.AddExpressionColumn(lastCalculationContext, "_QueryId", queryId.ToString());
          }
          else if (toAdd is SimpleDataTable rdf)
          {
            rowDataFramesUsed = true;
            rdf.AddColumn("_QueryId", ColumnSortMode.AsStored, dataTypeHandlingConfig:ColumnDataTypeConfiguration.Integer);
            var rows = new List<object[]>();
            foreach (var row in rdf.Rows)
              rows.Add(row.Concat(queryId.Yield<object>()).ToArray());
            rdf.Rows = rows;
          }

          resultDataFrameItems.Add(toAdd);
          queryId++;
          lastExpressionQueryConfiguration = subQueryConfiguration;
        }

        // Mixed SQL and row results can be combined only by collecting every result into a row
        // table, which requires IncludeCollect. After that the row-table union below is used.
        if (sqlDataFrameUsed & rowDataFramesUsed)
        {
          if (!includeCollect)
            throw UnsupportedOperation.Make("Mixed sub-query result types are not supported when IncludeCollect is false");
          resultDataFrameItems = resultDataFrameItems.Select(resultDf => resultDf.Collect()).ToList<IDataFrame>();
          sqlDataFrameUsed = false;
        }
        IDataFrame result;
        if (sqlDataFrameUsed)
        {
          // A single SQL result is used as is. Several are joined with UNION ALL through the first
          // frame, and the list passed to it includes that first frame. The result is collected
          // only when the root asked for it.
          if (resultDataFrameItems.Count <= 1)
          {
            result = resultDataFrameItems[0];
          }
          else
          {
            var newResultDataFrame = ((SqlDataFrame)resultDataFrameItems[0]).AddUnionAll(resultDataFrameItems.Cast<SqlDataFrame>().ToList());
            
            result = newResultDataFrame;
          }

          result = !includeCollect ? result : result.Collect();
        }
        else
          result = ((SimpleDataTable)resultDataFrameItems[0]).AddUnionAll(resultDataFrameItems.Cast<SimpleDataTable>().ToList(), true);

        if (queryConfiguration.ExplainQuery)
        {
          // replace the SQL in result data frame with information separated query source SQL
          if (result is SimpleDataTable rdf && !sqlDataFrameUsed)
          {
            // For example, three explain rows become one row. Its text wraps the first SQL, tags
            // it with _QueryId 0 and appends the second and third SQL tagged 1 and 2. Only the
            // first column is kept.
            if (rdf.Rows.Count > 1)
            {
              var firstColumnRows = new List<object[]>();
              firstColumnRows.Add(new object[] { $"({rdf.Rows[0][0]}).WithExpressionColumn(\"_QueryId\", #sql{{0}}).Append([\r\n  {string.Join(",", rdf.Rows.Skip(1).Select((object[] row, int rowIndex) => $"{{{row[0]}}}.WithExpressionColumn(\"_QueryId\", #sql{{{rowIndex + 1}}})"))}\r\n  ],\r\n  true\r\n)" });
              rdf.Rows = firstColumnRows;
            }
            rdf.Columns = new SimpleDataTable.ColumnCollection(rdf.Columns.Take(1));
          }
        }

        return result;
      }

      // A configuration without sub-queries runs as a single query.
      return CreateContextAndGetAnalysis(kpiSettings, config, out _);
    }

    /// <summary>
    /// Runs a cached KPI analysis over a model event log, and the configuration's filter picks the
    /// log the analysis runs on. When the filter is null or yields no rules, the unfiltered log is
    /// used. The out log stays null when the result comes from the cache, because the function is
    /// called only during generation.
    /// </summary>
    public Common.Analysis.AnalysisRowData GetCombinedKPIAnalysisAndFiltering(EventLog modelEventLog, AnalysisConfiguration configurationJson, out EventLog eventLog)
    {
      EventLog outEventLog = null;
      var result = (Common.Analysis.AnalysisRowData)GetKPIAnalysis(null, modelEventLog.ModelViewId, modelEventLog.ObjectCounts, new KpiAnalysisSettings()
        {
            ["Configuration"] = configurationJson.ToJson()
        },
        configuration =>
        {
          var newEl = FilterEventLog(modelEventLog, configuration.Filter) ?? modelEventLog;
          outEventLog = newEl;
          return newEl;
        });
      eventLog = outEventLog;
      return result;
    }
    
    /// <summary>
    /// With script run context parameters, the query runs directly through PerformQuery on the
    /// parent context, bypassing the result cache and the concurrency wrapper. Otherwise it goes
    /// through the cached KPI path and returns the analysis contents. In both cases the settings
    /// are handed back as the result parameters.
    /// </summary>
    public IDataFrame RunExpressionQuery(ExpressionQueryConfiguration configuration, out Dictionary<string, string> resultParameters, 
      IDictionary<string, string> scriptRunContextParameters = null,
      BaseContext calculationContext = null)
    {
      Dictionary<string, string> resultParametersOut = null;
      var result = ExecuteDatabaseOperation("RunExpressionQuery", dbContext =>
      {
        var ids = InitializeEventLogForQuery(configuration, out var objectCounts, out var eventLogFunction);

        var settings = new KpiAnalysisSettings(configuration);
        if (scriptRunContextParameters != null)
        {
          var queryConfiguration = InitializeQueryConfiguration(settings, eventLogFunction, out var configurationJson, out var minimumPreProcessTypes, out var eventLog, out var eventLogRequired);
          var resultDataFrame = PerformQuery(ids, settings, queryConfiguration, configurationJson, eventLogRequired, minimumPreProcessTypes, eventLog, calculationContext, scriptRunContextParameters);
          resultParametersOut = settings;
          return resultDataFrame;
        }
        var analysis = GetKPIAnalysis(dbContext, ids, objectCounts, settings, eventLogFunction);
        resultParametersOut = settings;

        return ((Common.Analysis.AnalysisRowData)analysis).Contents;
      });
      resultParameters = resultParametersOut;
      return result;
    }

    /// <summary>
    /// Defaults to empty ids, empty counts and a function that returns no log. An event log is
    /// loaded only when a model or filter id is given and the query either does not use
    /// SqlSingleLoading or needs the EventLog context. For example, ModelId 5 with SqlSingleLoading
    /// and a ModelDataSource context sets the ids but loads no log.
    /// </summary>
    private ModelViewId InitializeEventLogForQuery(ExpressionQueryConfiguration configuration, out ObjectCounts objectCounts, out Func<AnalysisConfiguration, EventLog> eventLogFunction)
    {
      var ids = new ModelViewId();
      objectCounts = new ObjectCounts();
      eventLogFunction = c => null;

      if (configuration.ModelId != null || configuration.FilterId != null)
      {
        ids = new ModelViewId(modelId: configuration.ModelId, viewId: configuration.FilterId);
        if (configuration.ProcessingMethod != AnalysisConfiguration.ProcessingMethodType.SqlSingleLoading || configuration.ContextType == CalculationContextType.EventLog)
        {
          var eventLog = _inMemoryCore.ModelManager.EventLogManager.GetEventLog(ids, "GetEventLogForExpressionQuery");

          objectCounts = eventLog.ObjectCounts;

          eventLogFunction = c => FilterEventLog(eventLog, c.Filter) ?? eventLog;
        }
      }

      return ids;
    }

    /// <summary>
    /// Evaluates one expression in a model, event log or generic context. A generic context can be
    /// kept between calls in the cache under the session id and SessionName, and ResetSession
    /// starts a new one. A context is locked while it evaluates, and it is stored back whenever a
    /// SessionName is given.
    /// </summary>
    public object RunExpression(ExpressionConfiguration settings)
    {
      if(!settings.ModelViewId.IsEmpty)
        settings.ModelViewId = _inMemoryCore.SanitizeModelViewId(settings.ModelViewId, null, true, true);
      return ExecuteDatabaseOperation("RunQuery", dbContext => WrapKpiExceptions(() =>
      {
        var savedSession = _inMemoryCore.SessionManager.CurrentSessionId;
        BaseContext calculationContext = null;
        // The preprocessing an event log needs is derived from the expression text itself.
        var minimumPreProcessTypes = BaseContext.GetPreProcessTypesForExpression(settings.Expression, () => "expression");

        if (settings.ContextType == CalculationContextType.ModelDataSource)
        {
          InitializeForEventLogExpression();

          calculationContext = BaseContext.CreateCalculationContext(_inMemoryCore.ModelManager.GetModel(settings.ModelViewId.SafeModelId), typeof(ModelCalculationContext), null, null, _inMemoryCore);
        }
        else if (settings.ContextType == CalculationContextType.EventLog)
        {
          InitializeForEventLogExpression();

          var eventLog = _inMemoryCore.ModelManager.EventLogManager.GetEventLog(settings.ModelViewId, "GetEventLogForExpression");
          eventLog = FilterEventLog(eventLog, settings.Filter) ?? eventLog;
          // The filtered or original log is preprocessed for the expression before its context is
          // built, so the expression can read the prepared data.
          eventLog.PreProcess(minimumPreProcessTypes);

          calculationContext = eventLog.CreateCalculationContext(typeof(EventLogCalculationContext), eventLog);
        }
        else
        {
          if (!string.IsNullOrEmpty(settings.SessionName) && !settings.ResetSession)
            calculationContext = _inMemoryCore.CoreCache.CacheGetIfAvailable<BaseContext>(CoreCache.GetCalculationSessionCacheKey(savedSession, settings.SessionName), true);
          calculationContext ??= BaseContext.CreateGenericContext(_inMemoryCore);
        }
        calculationContext.EnableFullFunctionality = settings.ExpressionsEnableFullFunctionality;

        calculationContext.DefaultPreProcessTypes = minimumPreProcessTypes;
        object result;
        lock (calculationContext)
          result = calculationContext.EvaluateExpression(settings.Expression);

        if (!string.IsNullOrEmpty(settings.SessionName))
          _inMemoryCore.CoreCache.CacheSet<BaseContext>(CoreCache.CacheTypes.CalculationSession, CoreCache.GetCalculationSessionCacheKey(savedSession, settings.SessionName), calculationContext);

        return result;

        void InitializeForEventLogExpression()
        {
          if (settings.ModelViewId is not { ModelId: not null })
            throw UnsupportedOperation.Make($"Model id required when performing expression on {nameof(EventLog)} context");
        }
      }));
    }

    /// <summary>
    /// Returns null when there is no filter or it yields no rules, which is why callers fall back
    /// with ?? to the unfiltered log.
    /// </summary>
    private EventLog FilterEventLog(EventLog modelEventLog, SelectionConfiguration filter)
    {
      if(filter is null)
        return null;
      var userId = _inMemoryCore.SessionManager.CurrentUserId;
      var filteringRules = View.ExtractFilterRulesFromJson(modelEventLog, filter.ToJson(), userId);
      EventLog result = null;

      if (filteringRules.Count > 0)
      {
        result = View.ProcessFilterRules(filteringRules, null, _inMemoryCore, modelEventLog, null, EventLog.PreProcessTypes.FilterEventLog);
      }

      return result;
    }

    /// <summary>
    /// Path analysis needs case events, variations, and flows and event types to be preprocessed,
    /// and delegates the calculation to PathAnalysis.GetAnalysis inside the concurrency wrapper.
    /// </summary>
    private GenericAnalysis GetPathAnalysis(PaContext dbContext, ModelViewId ids, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null)
    {
      const EventLog.PreProcessTypes minimumPreProcessTypes = EventLog.PreProcessTypes.CaseEvents | EventLog.PreProcessTypes.Variations | EventLog.PreProcessTypes.FlowsAndEventTypes;

      var analysis = GetAnalysisWrapper("Path analysis", el => global::Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis.PathAnalysis.GetAnalysis(_inMemoryCore, el, parameters), dbContext, ids, objectCounts, parameters, minimumPreProcessTypes, eventLog: eventLog);

      return analysis;
    }

    /// <summary>
    /// Checks permission and generates the result, which may come from the cache, then adds the
    /// pretty selection outside the cache so it is always computed for the current request.
    /// </summary>
    private GenericAnalysis GetSingleAnalysis(PaContext dbContext, ModelViewId ids, ObjectCounts objectCounts, bool boundToModel, IDictionary<string, string> parameters, EventLog eventLog = null)
    {
      var analysisType = parameters.GetAnalysisTypeFromParameters();
      GenericAnalysis result;
      using (new DebugTimer("", true, nameof(GetSingleAnalysis)))
      {
        OnCreatingAnalysis(ids, boundToModel, parameters);

        result = GenerateAnalysis(analysisType, dbContext, ids, objectCounts, parameters, eventLog);
      }

      return OnAnalysisCreated(result, dbContext, ids, parameters);
    }

    /// <summary>
    /// The key has the form AnalysisResult_{model}_{view or -1}_{event log key suffix}_{type}_
    /// followed by the encoded parameters, or uses Root instead of the model part when there is no
    /// model id. Request-specific keys are removed, so repeated identical requests share an entry.
    /// </summary>
    private string GetAnalysisKey(AnalysisType analysisType, ModelViewId ids, IDictionary<string, string> parameters)
    {
      string key = "Root";
      string jsonIds = null;
      if (ids != null)
      {
        if (ids.ModelId != null)
        {
          // Loading the model for its event log key suffix means results cached under an earlier
          // suffix are no longer found once the suffix changes.
          var eventLog = _inMemoryCore.ModelManager.GetModel(ids.ModelId.Value).GetEventLogKeySuffix(_inMemoryCore);
          key = $"{ids.ModelId.Value}_{ids.ViewId.GetValueOrDefault(-1)}_{eventLog ?? ""}";
        }
      }

      var analysisResultCacheKey = $"AnalysisResult_{key}_{analysisType}_";

      parameters = Functions.GetSafeParameters(parameters);

      SanitizeParametersForCacheKey(parameters);

      // The same request-specific keys are also stripped from the top level of the Configuration
      // JSON, which is then serialized again; nested objects are left untouched.
      if (parameters.TryGetValue("Configuration", out jsonIds) && !string.IsNullOrWhiteSpace(jsonIds))
      {
        var configuration = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonIds);

        if (configuration is not null)
        {
          SanitizeParametersForCacheKey(configuration);

          parameters["Configuration"] = configuration.ToJson();
        }
      }

      // KPI results are shared between users unless the settings mark them as user-specific, while
      // every other analysis type is always keyed per user.
      if (analysisType == AnalysisType.KPI)
      {
        // For KPI analysis also the specific context is included in the cache key
        var settings = new KpiAnalysisSettings(Functions.GetSafeParameters(parameters), false);
        if (WrapKpiExceptions(() => settings.IsAnalysisResultUserSpecific()))
          parameters["UserId"] = _inMemoryCore.SessionManager.CurrentUserId.ToString(CultureInfo.InvariantCulture);
      }
      else
      {
        parameters["UserId"] = _inMemoryCore.SessionManager.CurrentUserId.ToString(CultureInfo.InvariantCulture);
      }

      analysisResultCacheKey += parameters.ToStringWithEncodedContent(int.MaxValue, true);
      return analysisResultCacheKey;
    }

    /// <summary>
    /// Removes the request tracking and caching switches, so these keys are never part of a cache
    /// key.
    /// </summary>
    private void SanitizeParametersForCacheKey<TValue>(IDictionary<string, TValue> parameters)
    {
      parameters.Remove("WorkerOperationId");
      parameters.Remove("RequestId");
      parameters.Remove("AnalysisResultId");
      parameters.Remove("QueryIdentifier");
      parameters.Remove("CancelEarlierQueriesWithIdentifier");
      parameters.Remove("EnableResultCaching");
      parameters.Remove("AllowCreatingCacheTables");
    }

    /// <summary>
    /// Runs the function as a cancelable operation on a PaContext created from the core's
    /// connection string, restoring the session captured on the calling thread before the function
    /// runs. Interruptions and aborts are logged at verbose level, calculation errors pass through
    /// unlogged, and any other exception is logged as a warning. All of them are rethrown with
    /// their stack traces.
    /// </summary>
    private T ExecuteDatabaseOperation<T>(string name, Func<PaContext, T> executeFunc)
    {
      try
      {
        var currentSession = _inMemoryCore.SessionManager.CurrentSession;
        return global::Selvano.Utils.ExtensionMethods.ExecuteCancelableOperation(name, () => OperationWrapper<T, PaContext>(
          CreateDbContext,
          dbContext =>
          {
            _inMemoryCore.SessionManager.CurrentSession = currentSession;
            return executeFunc.Invoke(dbContext);
          },
          name), () => { });

        PaContext CreateDbContext()
        {
          return CreateContextForConnectionString(_inMemoryCore.ConnectionString);
        }
      }
      catch (ThreadInterruptedException e)
      {
        Log.WriteLogEntry(name + ": CancelableOperation aborted. " + e.Message, ErrorCode.Verbose);
        throw;
      }
      catch (FaultException<OperationAborted> e)
      {
        Log.WriteLogEntry(name + ": CancelableOperation aborted. " + e.Message, ErrorCode.Verbose);
        throw;
      }
      catch (CalculationException)
      {
        throw;
      }
      catch (Exception e)
      {
        Log.WriteLogEntryForException(e, null, ErrorCode.Warning, null, false, nameof(AnalysisManager) + "." + nameof(ExecuteDatabaseOperation), ErrorCode.Warning);
        throw;
      }
    }
  }

}
