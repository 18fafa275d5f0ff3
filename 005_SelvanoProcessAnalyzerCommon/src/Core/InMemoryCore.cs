using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Runtime.ExceptionServices;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils;
using Selvano.Utils.Calc;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;
using ViewFilterType = Selvano.ProcessAnalyzer.Common.Analysis.ViewFilterType;
using Functions = Selvano.Utils.Functions;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// In-memory core. Performs the analysis and other calculations in application memory using data from the database.
    /// </summary>
    public partial class InMemoryCore : SqlCore
    {
        private bool _disableMemoryFaultPointGeneration;

        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryCore"/> class.
        /// </summary>
        /// <param name="parameters">
        /// Core parameters.
        /// </param>
        public InMemoryCore(IDictionary<string, string> parameters)
            : base(parameters)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryCore"/> class.
        /// </summary>
        /// <param name="parameters">
        /// Core parameters.
        /// </param>
        /// <param name="activationManager">
        /// Activation manager
        /// </param>
        public InMemoryCore(IDictionary<string, string> parameters, IActivationManager activationManager)
            : base(parameters, activationManager)
        {
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <inheritdoc />
        public override ICoreInterface CreateCopyForSession(string sessionId)
        {
            return new InMemoryCore(new Dictionary<string, string>(Parameters)
            {
                ["UserId"] = SessionManager.CurrentUserId.ToString(CultureInfo.InvariantCulture),
                ["SessionId"] = sessionId,
                ["UseIncludedSessionInfo"] = true.ToString(CultureInfo.InvariantCulture)
			}) { SessionManager = SessionManager };
        }

        /// <summary>
        /// Called after the periodic update has finished expired sessions in the database: the
        /// session objects and the data cached for those sessions are dropped.
        /// </summary>
        public void OnSessionsExpired(IEnumerable<string> sessionIds)
        {
            SessionManager.OnSessionsFinished(sessionIds);
            CoreCache.RemoveCachedDataForSessions(sessionIds);
        }

        /// <summary>
        /// Called when a project is changed or deleted: what is kept of its models (which carry
        /// the project) is read again when next needed.
        /// </summary>
        public void OnProjectMetadataChanged(long projectId)
        {
            var modelIds = Selvano.ProcessAnalyzer.Common.Sql.Entities.PaContext.OperationWrapper(this, dbContext => dbContext.Models.Where(model => model.ProjectId == projectId).Select(model => model.Id).ToList());
            foreach (var modelId in modelIds)
                ModelManager.OnModelMetadataChanged(modelId);
        }

        /// <summary>
        /// Gets analysis wrapper.
        /// </summary>
        /// <param name="analysisName">
        /// Analysis name
        /// </param>
        /// <param name="analysisFunc">
        /// Analysis func
        /// </param>
        /// <param name="operation">
        /// Operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="applyObjectSelection">
        /// Apply object selection
        /// </param>
        /// <param name="minimumPreProcessTypes">
        /// Minimum pre processing types
        /// </param>
        /// <param name="eventLogRequired">
        /// Specifies does this wrapper require an Event Log
        /// </param>
        /// <param name="eventLog">
        /// Event Log
        /// </param>
        /// <returns>
        /// Generic analysis result
        /// </returns>
        private GenericAnalysis GetAnalysisWrapper(
            string analysisName,
            Func<EventLog, GenericAnalysis> analysisFunc,
            SqlDatabaseOperation operation,
            ModelViewId ids,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters,
            bool applyObjectSelection = true,
            Analysis.EventAnalysis.PreProcessTypes minimumPreProcessTypes = Analysis.EventAnalysis.PreProcessTypes.ModelLoaded,
            bool eventLogRequired = true,
            EventLog eventLog = null)
        {
            // The caller's session is captured before waiting so it can be handed to the threads
            // the analysis may spawn; the wait below can block for a long time while another
            // thread clears memory.
            var session = Session.SessionManager.Instance.CurrentSession;
            var blockAnalysis = false;

            try
            {
                // Blocks while an out-of-memory recovery has reset this event, so no new analysis
                // loads data while the cache is being cleared. Every caller that gets past this
                // line is counted as started, and the finally block always counts it as completed,
                // so the difference between the two counters is the number of analyses in
                // progress.
                analysisAllowed.WaitOne();

                // The counters are volatile but incremented without Interlocked, so the
                // concurrent-analysis figure is only approximate and is used for log messages and
                // the wait loop in HandleOutOfMemoryException.
                analysisStartCounter++;

                using (var timer = new DebugTimer("IM: In-memory calculation"))
                {
                    var analysisType = Analysis.Utils.GetAnalysisTypeFromParameters(parameters, AnalysisType.Process);
                    SessionManager.SetSessionForChildThread(session);
                    long usedMem = 0;
                    GenericAnalysis analysisResult = null;

                    // Retry loop. HandleOutOfMemoryException raises retries to 1 and returns on
                    // the first out-of-memory failure, which repeats the body once; a second
                    // failure goes past maxRetryCount 1 and rethrows. A successful pass sets
                    // retries back to 0, which ends the loop.
                    var retries = 0;
                    do
                    {
                        try
                        {
                            // An event log passed in by the caller is only brought up to the
                            // required pre-processing level; otherwise it is loaded, or taken from
                            // the cache, by GetEventLog. When the analysis needs no event log, the
                            // function receives whatever was passed, possibly null.
                            if (eventLog != null)
                            {
                                if (eventLogRequired)
                                    eventLog.PreProcess(minimumPreProcessTypes);
                            }
                            else if (eventLogRequired)
                            {
                                eventLog = GetEventLog(operation, $"Analysis:{analysisType}", objectCounts, ids, applyObjectSelection, parameters, minimumPreProcessTypes);
                            }

                            // This reads eventLog only when eventLogRequired is true, because that
                            // is the only case in which the branch above guarantees an event log.
                            var eventLogInfo = eventLogRequired
                                ? $" for event log {eventLog.Id} (key suffix: {eventLog.EventLogKeySuffix}) having {eventLog.VisibleNumberOfEvents} events and {eventLog.VisibleNumberOfCases} cases."
                                : "";
                            usedMem = GC.GetTotalMemory(false);
                            ProgressHelper.AddMessage($"In-memory: Generating analysis of type {analysisType}{eventLogInfo}. # concurrent analyses: {analysisStartCounter - analysisCompletedCounter}. Memory usage: {usedMem} bytes.", ProgressMessageType.Information);

                            analysisResult = analysisFunc.Invoke(eventLog);

                            // Records which core produced the result, so consumers of the result
                            // parameters can tell in-memory results apart from results of other
                            // cores.
                            analysisResult.Parameters["AnalysisProcessorCore"] = GetType().Name;

                            if (eventLog != null)
                            {
                                // The model information is copied so that setting EventTypes or
                                // other fields on the result does not change the model information
                                // held by the cached event log.
                                analysisResult.ModelInformation = eventLog.ModelInformation.CreateCopy();
                                if (Functions.GetParameterValue(parameters, "IncludeEventTypes", false, true))
                                {
                                    analysisResult.ModelInformation.EventTypes = eventLog.UserModelEventLog.EventTypes.Values;
                                }

                                // A FilterId parameter equal to 0 is replaced by the view id of
                                // the event log that was actually used. A missing or null FilterId
                                // is left as it is.
                                if (Functions.GetNullableParameterValue<long>(analysisResult.Parameters, "FilterId", null) == 0)
                                {
                                    analysisResult.Parameters["FilterId"] = eventLog.ViewId.ToString();
                                }
                            }

                            retries = 0;
                        }
                        catch (OutOfMemoryException ex)
                        {
                            // blockAnalysis makes the finally block undo the block that
                            // HandleOutOfMemoryException placed on analysisAllowed. It stays true
                            // for the rest of the call, even if the retry succeeds.
                            blockAnalysis = true;
                            HandleOutOfMemoryException(ex, ids.ModelId.Value, analysisType, 1, ref retries);
                        }
                        catch (AggregateException ex)
                        {
                            ProgressHelper.AddMessage($"In-memory: AggregateException during {analysisName}.", ProgressMessageType.Information);
                            // Parallel work reports out-of-memory inside an AggregateException.
                            // Handle marks the inner OutOfMemoryExceptions as handled. Any other
                            // inner exception makes Handle throw a new AggregateException with the
                            // unhandled ones, so those never reach the retry below.
                            ex.Handle(e =>
                            {
                                if (e is OutOfMemoryException)
                                {
                                    blockAnalysis = true;
                                    return true;
                                }

                                return false;
                            });

                            // This is reached only when every inner exception was out-of-memory,
                            // so blockAnalysis is already true here; the rethrow guards the case
                            // in which it is not.
                            if (!blockAnalysis)
                                throw;
                            // The whole AggregateException is passed on, so a rethrow after too
                            // many retries keeps all inner exceptions.
                            HandleOutOfMemoryException(ex, ids.ModelId.Value, analysisType, 1, ref retries);
                        }
                    } while (retries != 0);

                    var memAfter = GC.GetTotalMemory(false);
                    ProgressHelper.AddMessage($"In-memory: {analysisName} generation completed {timer.GetElapsedTimeString()}. Memory usage: {memAfter} bytes. Delta: {memAfter - usedMem} bytes. # concurrent analyses: {analysisStartCounter - analysisCompletedCounter}.", ProgressMessageType.Information);

                    return analysisResult;
                }
            }
            finally
            {
                if (blockAnalysis)
                {
                    // Every thread that hit out-of-memory bumped analysisBlockCounter once. Only
                    // the last one to finish sets the event again, so new analyses stay blocked
                    // until all recovering threads are done.
                    if (Interlocked.Decrement(ref analysisBlockCounter) == 0)
                    {
                        analysisAllowed.Set();
                        ProgressHelper.AddMessage("In-memory: Release block futher Getanalysis.", ProgressMessageType.Information);
                    }
                }
                // This runs for success, failure and out-of-memory alike. Skipping it would make
                // the concurrency count grow without end and make the wait loop in
                // HandleOutOfMemoryException always run to its timeout.
                analysisCompletedCounter++;
            }
        }

        /// <summary>
        /// Starts signalled, so analyses run freely until an out-of-memory recovery resets it.
        /// </summary>
        private readonly ManualResetEvent analysisAllowed = new ManualResetEvent(true);
        private volatile int analysisStartCounter;
        private volatile int analysisCompletedCounter;
        private volatile int analysisBlockCounter;

        /// <summary>
        /// Handles out of memory exception
        /// </summary>
        /// <param name="e">
        /// Exception
        /// </param>
        /// <param name="modelId">
        /// Model id
        /// </param>
        /// <param name="analysisType">
        /// Analysis type
        /// </param>
        /// <param name="maxRetryCount">
        /// Max retry count
        /// </param>
        /// <param name="retry">
        /// Retry counter value
        /// </param>
        private void HandleOutOfMemoryException(Exception e, long modelId, AnalysisType analysisType, int maxRetryCount, ref int retry)
        {
            // retry counts the attempts already failed; with maxRetryCount 1, the second failure
            // gives up. ExceptionDispatchInfo rethrows the original exception and keeps its
            // original stack trace.
            if (++retry > maxRetryCount)
            {
                ProgressHelper.AddMessage($"In-memory: Giving up the requested {analysisType} analysis for model {modelId} after {maxRetryCount} retries. There are still {analysisStartCounter - analysisCompletedCounter} analyses being processed.", ProgressMessageType.Error);
                ExceptionDispatchInfo.Capture(e).Throw();
            }

            // The event is reset before the cache is cleared, so analyses arriving from now on
            // wait at WaitOne instead of refilling memory. The counter increment is Interlocked,
            // like the decrement in GetAnalysisWrapper.
            analysisAllowed.Reset();
            Interlocked.Increment(ref analysisBlockCounter);

            ProgressHelper.AddMessage(
                $"In-memory: Not enough memory to requested {analysisType} analysis for model {modelId}. Blocking further GetAnalysis requests temporarily and clearing memory cache before retrying. First waiting for {analysisStartCounter - analysisCompletedCounter} concurrent analyses to finish.",
                ProgressMessageType.Warning);

            // The cache is cleared and collected once at once, to give the running analyses room
            // to finish, and again after the wait, to drop whatever they cached in the meantime.
            ClearInMemoryCache(false);
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // 600 waits of 100 ms put an upper bound of about 60 seconds on the wait for other
            // analyses. The loop condition is "greater than 1" because the calling analysis is
            // counted among those still running.
            var maxWaitCount = 600;
            while(analysisStartCounter - analysisCompletedCounter > 1)
            {
                Thread.Sleep(100);
                if (--maxWaitCount < 1)
                {
                    ProgressHelper.AddMessage($"In-memory: {analysisStartCounter - analysisCompletedCounter} concurrent analyses still being processed after waiting for them to stop. Retrying own analysis...", ProgressMessageType.Information);
                    break;
                }
            }
            ClearInMemoryCache(false);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <inheritdoc />
        protected override GenericAnalysis GetModelBasedAnalysis(
            AnalysisType analysisType,
            SqlDatabaseOperation operation,
            ModelViewId ids,
            Translator translator,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters,
            EventLog eventLog = null)
        {
            GenericAnalysis result = null;

            // Chart and table variants share one builder each, which tells them apart by the
            // analysis type it receives. An unlisted type throws instead of returning null.
            switch (analysisType)
            {
                case AnalysisType.Process:
                    result = GetProcessAnalysis(operation, ids, translator, objectCounts, parameters, eventLog);
                    break;
                case AnalysisType.EventTypesChart:
                case AnalysisType.EventTypes:
                    result = GetEventTypeAnalysis(
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        analysisType,
                        parameters,
                        eventLog);
                    break;
                case AnalysisType.Cases:
                    result = GetCaseAnalysis(
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        parameters,
                        eventLog);
                    break;
                case AnalysisType.VariationsChart:
                case AnalysisType.Variations:
                    result = GetVariationAnalysis(
                        analysisType,
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        analysisType == AnalysisType.VariationsChart,
                        parameters,
                        eventLog);
                    break;
                case AnalysisType.Events:
                    result = GetEventAnalysis(
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        parameters,
                        eventLog);
                    break;
                case AnalysisType.Duration:
                    result = GetDurationAnalysis(
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        parameters,
                        eventLog);
                    break;
                case AnalysisType.Profiling:
                    result = GetProfilingAnalysis(
                        analysisType,
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        parameters,
                        eventLog);

                    break;
                case AnalysisType.KPI:
                    result = GetKPIAnalysis(
                            operation,
                            ids,
                            translator,
                            objectCounts,
                            parameters,
                            eventLog);
                    break;
                case AnalysisType.Path:
                    result = GetPathAnalysis(
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        parameters,
                        false,
                        eventLog);
                    break;
                case AnalysisType.Flows:
                    result = GetFlowAnalysis(
                       operation,
                       ids,
                       translator,
                       objectCounts,
                       parameters,
                       eventLog);
                    break;

                case AnalysisType.Influencers:
                case AnalysisType.DurationInfluence:
                    result = GetInfluencerAnalysis(
                        analysisType,
                        operation,
                        ids,
                        translator,
                        objectCounts,
                        parameters,
                        eventLog);
                    break;

                default:
                    throw UnsupportedOperation.Make($"Unknown analysis type '{analysisType}' in ModelBasedAnalysis.", $"Unknown analysis type '{analysisType}' in ModelBasedAnalysis.");
            }

            return result;
        }

        /// <summary>
        /// Gets process analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Process analysis result
        /// </returns>
        public GenericAnalysis GetProcessAnalysis(
            SqlDatabaseOperation operation,
            ModelViewId ids,
            Translator translator,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters,
			EventLog eventLog = null)
        {
            // Every process analysis needs flows and event types. Cost pre-processing is added
            // only when a cost-based setting is on, to avoid its extra work otherwise.
            var processAnalysisSettings = new ProcessAnalysisSettings(parameters);
            var minimumPreProcessTypes = Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes;
            if (processAnalysisSettings.DurationWeightedByCost || processAnalysisSettings.ShowCostForEventType || processAnalysisSettings.ShowCostForFlow)
                minimumPreProcessTypes |= Analysis.EventAnalysis.PreProcessTypes.FlowchartCosts;

            // The argument passed to applyObjectSelection turns the runtime selection on only for
            // benchmarking or when a filter is set; otherwise the view's event log is used as
            // loaded.
            if (processAnalysisSettings.RuntimeComparisonEnabled)
                return GetAnalysisWrapper(
                    "Process analysis comparison",
                    el => Core.InMemory.ProcessAnalysis.GetAnalysisComparison(
                        this,
                        operation,
                        el,
                        translator,
                        objectCounts,
                        parameters,
                        minimumPreProcessTypes),
                    operation,
                    ids,
                    objectCounts,
                    parameters,
                    processAnalysisSettings.BenchmarkingEnabled || processAnalysisSettings.Filter != null,
                    minimumPreProcessTypes,
					eventLog: eventLog);
            else
                return GetAnalysisWrapper(
                    "Process analysis",
                    el => Core.InMemory.ProcessAnalysis.GetAnalysis(
                        this,
                        el,
                        translator,
                        objectCounts,
                        parameters),
                    operation,
                    ids,
                    objectCounts,
                    parameters,
                    processAnalysisSettings.BenchmarkingEnabled || processAnalysisSettings.Filter != null,
                    minimumPreProcessTypes,
					eventLog: eventLog);
        }

        /// <summary>
        /// Gets profiling analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="analysisType">
        /// Analysis type
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Profiling analysis result
        /// </returns>
        public GenericAnalysis GetProfilingAnalysis(AnalysisType analysisType, SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null)
        {
            return GetAnalysisWrapper(
                "Profiling analysis",
                el => Core.InMemory.ProfilingAnalysis.GetAnalysis(this, el, translator, objectCounts, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                eventLogRequired: true,
                eventLog: eventLog);
        }

        /// <summary>
        /// Wraps KPI exceptions.
        /// </summary>
        /// <param name="func">
        /// Function
        /// </param>
        private T WrapKpiExceptions<T>(Func<T> func)
        {
            // Converts failures in KPI configuration or calculation into fault exceptions that
            // clients can handle. A thread abort is reset and turned into an OperationAborted
            // fault, so the thread goes on running and the client sees a normal abort.
            try
            {
                return func();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
                throw OperationAborted.Make();
            }
            catch (FaultException ex)
            {
                ProgressHelper.AddMessageForException(ex);
                throw;
            }
            catch (CalculationException ex)
            {
                ProgressHelper.AddMessageForException(ex);
                // Strongly typed CalculationError faults are sent only to sessions that allow
                // them; other sessions get the original exception.
                if (SessionManager.CurrentSession.AllowStronglyTypedFaultExceptions)
                    throw CalculationError.Make(ex.Message, ex);
                throw;
            }
            catch (Exception ex)
            {
                ProgressHelper.AddMessageForException(ex);
                if (SessionManager.CurrentSession.AllowStronglyTypedFaultExceptions)
                    throw CalculationError.Make(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Gets KPI analysis
        /// </summary>
        /// <param name="operation">
        /// Operation.
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator.
        /// </param>
        /// <param name="objectCounts">
        /// Object counts.
        /// </param>
        /// <param name="parameters">
        /// Parameters.
        /// </param>
        /// <param name="eventLog">
        /// Event log.
        /// </param>
        /// <returns>
        /// Generic analysis.
        /// </returns>
        public GenericAnalysis GetKPIAnalysis(
            SqlDatabaseOperation operation,
            ModelViewId ids,
            Translator translator,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters,
            EventLog eventLog = null)
        {
            // The configuration is parsed before the wrapper runs, because it decides which
            // pre-processing the event log needs. Parsing errors therefore go through the same KPI
            // exception handling.
            var kpiSettings = new KpiAnalysisSettings(Functions.GetSafeParameters(parameters));
            var minimumPreProcessTypes = Analysis.EventAnalysis.PreProcessTypes.None;
            string configurationJson = null;
            var configuration =
                WrapKpiExceptions(() =>
                    kpiSettings.GetConfigurationAndProcessingRequirements(
                        out minimumPreProcessTypes,
                        out configurationJson));

            // Generic KPI calculations run without an event log, so el may be null inside the
            // lambda; both the context and the object counts have a null branch.
            bool eventLogRequired = kpiSettings.ContextType != CalculationContextType.Generic;

            return GetAnalysisWrapper(
                $"KPI analysis",
                el =>
                    WrapKpiExceptions(() =>
                    {
                        // The generic context is used only when there is no event log, which
                        // happens for generic KPI calculations.
                        var calculationContext = el != null ? el.CreateCalculationContext(typeof(EventLogCalculationContext), kpiSettings) : BaseContext.CreateGenericContext(this, null);
                        calculationContext.DefaultPreProcessTypes = minimumPreProcessTypes;
                        var objects = el != null ? el.ObjectCounts : new ObjectCounts();
                        var result = new AnalysisRowData(this, translator, AnalysisType.KPI, objects, kpiSettings);

                        if (kpiSettings.RuntimeComparison)
                        {
                            if (el == null)
                                throw UnsupportedOperation.Make("Unable to perform runtime comparison on generic context",
                                    "Unsupported operation.");

                            // el is replaced by the main log of the comparison pair. For this
                            // reason the wrapper is told not to apply the object selection when
                            // RuntimeComparison is on; the comparison call receives the raw
                            // parameters itself.
                            el = el.GetEventLogsForComparison(this, operation, parameters, out var comparisonEl, minimumPreProcessTypes: minimumPreProcessTypes);
                            calculationContext.ComparisonEventLogLazy = new Lazy<EventLog>(() => comparisonEl);
                        }

                        result.Contents = calculationContext.GetAnalysis(configuration, result.Parameters).Collect();
                        result.Parameters["Configuration"] = configurationJson;
                        result.Parameters["ActualPreProcessingTypes"] = minimumPreProcessTypes.ToString();
                        return result;
                    })
      , operation, ids, objectCounts, parameters, !kpiSettings.RuntimeComparison, minimumPreProcessTypes, eventLogRequired, eventLog);
        }

        /// <summary>
        /// Gets duration analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation.
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log.
        /// </param>
        /// <returns>
        /// Duration analysis result
        /// </returns>
        public GenericAnalysis GetDurationAnalysis(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null)
        {
            // Duration analysis always needs case events. It also needs focus pre-processing when
            // a focus transition is selected, and case pre-processing otherwise.
            var selection = new ObjectSelection(parameters);
            return GetAnalysisWrapper(
                "Duration analysis",
                el => Core.InMemory.DurationAnalysis.GetAnalysis(this, el, translator, objectCounts, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.CaseEvents | (selection.HasFocusTransition ? Analysis.EventAnalysis.PreProcessTypes.Focus : Analysis.EventAnalysis.PreProcessTypes.Cases), eventLog: eventLog);
        }

        /// <summary>
        /// Gets influencer analysis
        /// </summary>
        /// <param name="analysisType">
        /// Analysis type
        /// </param>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Influencer analysis result
        /// </returns>
        public GenericAnalysis GetInfluencerAnalysis(
            AnalysisType analysisType,
            SqlDatabaseOperation operation,
            ModelViewId ids,
            Translator translator,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters = null,
			EventLog eventLog = null)
        {
            // The Influencers type runs without an event log, so the analysis receives the log
            // only when one was passed. DurationInfluence loads the log.
            return GetAnalysisWrapper(
                "Influence analysis",
                el => Core.InMemory.InfluencerAnalysis.GetAnalysis(this, operation, el, translator, objectCounts, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                eventLogRequired: analysisType != AnalysisType.Influencers,
                eventLog:eventLog);
        }

        /// <summary>
        /// Gets variation analysis
        /// </summary>
        /// <param name="analysisType">
        /// Analysis type
        /// </param>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
		/// <param name="chartMode">
		/// Chart mode. 
		/// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Variation analysis result
        /// </returns>
		public GenericAnalysis GetVariationAnalysis(AnalysisType analysisType, SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, bool chartMode, IDictionary<string, string> parameters, EventLog eventLog = null)
        {
            return GetAnalysisWrapper(
                "Variation analysis",
                el =>
                analysisType == AnalysisType.Variations
                    ?
                    Core.InMemory.VariationAnalysis.GetTabularAnalysis(this, el, translator, objectCounts, parameters)
                    :
                    Core.InMemory.VariationAnalysis.GetAnalysis(this, el, translator, objectCounts, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.Variations, eventLog: eventLog);
        }

        /// <summary>
        /// Gets case analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Case analysis result
        /// </returns>
        public GenericAnalysis GetCaseAnalysis(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null)
        {
            var caseAnalysisSettings = new CaseAnalysisSettings(parameters);
            var selection = caseAnalysisSettings.SelectedObjects;
            var preProcessTypes =
                Analysis.EventAnalysis.PreProcessTypes.Cases |
                Analysis.EventAnalysis.PreProcessTypes.CaseEvents;
            if (selection.HasFocusTransition)
                preProcessTypes |= Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes;
            // Variations are pre-processed when no activity count selection is given at all, when
            // a non-empty selection is given, or when variation ids or paths are shown. Only an
            // explicitly empty selection with neither option skips them.
            if (caseAnalysisSettings.SelectedActivityCounts == null || caseAnalysisSettings.SelectedActivityCounts.Any() ||
                caseAnalysisSettings.ShowVariationIds || caseAnalysisSettings.ShowVariationPaths)
                preProcessTypes |= Analysis.EventAnalysis.PreProcessTypes.Variations;

            return GetAnalysisWrapper(
                "Case analysis",
                el => Core.InMemory.CaseAnalysis.GetAnalysis(this, el, translator, objectCounts, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: preProcessTypes, eventLog: eventLog);
        }

        /// <summary>
        /// Gets event analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Event analysis result
        /// </returns>
        public GenericAnalysis GetEventAnalysis(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null)
        {
            return GetAnalysisWrapper(
                "Event analysis",
                el => Core.InMemory.EventAnalysis.GetAnalysis(this, el, translator, objectCounts, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.AttributeTypeMaps, eventLog: eventLog);
        }

        /// <summary>
        /// Gets event type analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="analysisType">
        /// Analysis type
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// EventType analysis result
        /// </returns>
        public GenericAnalysis GetEventTypeAnalysis(
            SqlDatabaseOperation operation,
            ModelViewId ids,
            Translator translator,
            ObjectCounts objectCounts,
            AnalysisType analysisType,
            IDictionary<string, string> parameters,
            EventLog eventLog = null)
        {
            var preProcessTypes = Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes | Analysis.EventAnalysis.PreProcessTypes.FlowchartCosts;
            var eventTypeAnalysisSettings = new EventTypeAnalysisSettings(parameters);
            // Relative start times and the chart form both need case data on top of the flow and
            // cost data.
            if (eventTypeAnalysisSettings.ShowRelativeStart || analysisType == AnalysisType.EventTypesChart)
                preProcessTypes |= Analysis.EventAnalysis.PreProcessTypes.CaseEvents | Analysis.EventAnalysis.PreProcessTypes.Cases;
            return GetAnalysisWrapper(
                "Event Type analysis",
                el => Core.InMemory.EventTypeAnalysis.GetAnalysis(this, el, translator, objectCounts, analysisType, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: preProcessTypes, eventLog: eventLog);
        }

        /// <summary>
        /// Gets flow analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="eventLog">
        /// Event log
        /// </param>
        /// <returns>
        /// Flow analysis result
        /// </returns>
        public GenericAnalysis GetFlowAnalysis(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, EventLog eventLog = null)
        {
            return GetAnalysisWrapper(
                "Flow analysis",
                el => Core.InMemory.Analysis.FlowAnalysis.GetAnalysis(this, el, translator, parameters),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes | Analysis.EventAnalysis.PreProcessTypes.FlowchartCosts | Analysis.EventAnalysis.PreProcessTypes.FlowOccurrences, eventLog: eventLog);
        }

        /// <summary>
        /// Gets path analysis
        /// </summary>
        /// <param name="operation">
        /// Database operation
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="translator">
        /// Translator
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="recursive">
        /// Recursive admin operation used from this call
        /// </param>
        /// <param name="eventLog">
        /// Event Log
        /// </param>
        /// <returns>
        /// Path analysis result
        /// </returns>
        public GenericAnalysis GetPathAnalysis(SqlDatabaseOperation operation, ModelViewId ids, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, bool recursive = false, EventLog eventLog = null)
        {
            return GetAnalysisWrapper(
                "Path analysis",
                el => Core.InMemory.PathAnalysis.GetAnalysis(this, el, translator, objectCounts, parameters, false),
                operation,
                ids,
                objectCounts,
                parameters,
                minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.CaseEvents | Analysis.EventAnalysis.PreProcessTypes.Variations | Analysis.EventAnalysis.PreProcessTypes.FlowsAndEventTypes, eventLog: eventLog);
        }
        
        /// <summary>
        /// Gets the event log
        /// </summary>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="operationName">
        /// Operation name
        /// </param>
        /// <param name="startupModelLoading">
        /// Startup model loading
        /// </param>
        /// <returns>
        /// Event log
        /// </returns>
        public EventLog GetEventLog(ModelViewId ids, string operationName, bool startupModelLoading = false)
        {
            // The other providers' metadata databases are read through the context.
            if (!IsSqlServerMetadataDatabase) return ModelManager.EventLogManager.GetEventLog(ids, operationName, startupModelLoading);
            // The permission check is skipped during startup loading, because that runs in a
            // built-in session. Any other caller needs at least one permission on the model.
            if (!startupModelLoading)
            {
                //Check there are permissions to the model
                if (SessionManager.GetUserPermissionsForModel(ids).Count == 0)
                {
                    throw UnauthorizedAccess.Make();
                }
            }
            // Runs on its own database operation, with an empty ObjectCounts and no runtime
            // selection. The result is the view or model event log as it is cached.
            return SqlDatabaseOperationBase.OperationWrapper(
                () => new SqlDatabaseOperation(ConnectionString) { SessionManager = SessionManager },
                (operation) =>
                {
                    var objectCounts = new ObjectCounts();
                    return GetEventLog(
                        operation,
                        operationName,
                        objectCounts,
                        ids,
                        applyObjectSelection: false,
                        parameters: null,
                        startupModelLoading: startupModelLoading);
                },
                "InMemoryCore.GetEventLog");
        }

        /// <inheritdoc />
        public override IEnumerable<EventObject> GetEventObjects(IDictionary<string, string> parameters)
        {
            var ids = new ModelViewId(parameters);

            var eventLog = GetEventLog(ids, "Event Objects");
            var eventCaseSettings = new CaseAnalysisSettings(parameters);
            var eventLogAttributes = new List<AttributeType>();

            // A null selection means all visible case attributes, and an empty selection means
            // none. Non-empty selections are matched against the visible attributes only.
            if (eventCaseSettings.SelectedCaseAttributes == null)
            {
                eventLogAttributes = eventLog.VisibleCaseAttributes.ToList();
            }
            else if (eventCaseSettings.SelectedCaseAttributes != null && eventCaseSettings.SelectedCaseAttributes.Any())
            {
                eventLogAttributes = eventLog.VisibleCaseAttributes.Where(item => eventCaseSettings.SelectedCaseAttributes.Contains(item.Id)).ToList();
            }

            // Get indexes for selected extra attributes from the Event Log
            var extraAttributeIndexList = eventLogAttributes.Select(item => new Tuple<long, int>(item.Id, eventLog.GetArrayIndexOfCaseAttribute(item.Id).GetValueOrDefault())).ToList();

            IList<EventObject> eventObjects = new List<EventObject>();

            foreach (var evt in eventLog.Contents.Rows)
            {
                // The row columns are read by position: event id at 0, case id at 2, event type id
                // at 3, and timestamp at 4. A change in the row layout breaks these casts.
                var eventId = (int)evt[0];
                var caseId = (long)evt[2];
                var eventTypeId = (long)evt[3];
                var eventDateTime = (DateTime)evt[4];
                var eventCost = EventLog.GetEventCost(eventLog, evt);
                var caseCost = EventLog.GetCaseCost(eventLog, caseId);
                var eventTypeName = eventLog.EventTypes[eventTypeId].Name;
                var caseName = eventLog.Cases[caseId].Name;

                // A missing event or case cost is reported as 0.
                EventObject result = new EventObject(eventId, caseId, eventTypeId, eventDateTime, eventCost.GetValueOrDefault(), caseCost.GetValueOrDefault(), caseName, eventTypeName);

                // If there's any selected case attributes
                if (extraAttributeIndexList.Count > 0)
                {
                    if (result.ExtraAttributes == null)
                    {
                        result.ExtraAttributes = new List<BaseObject.ExtraAttribute>();
                    }

                    // Add value of selected case attribute into result
                    extraAttributeIndexList.ForEach(item => result.ExtraAttributes.Add(new BaseObject.ExtraAttribute(item.Item1, evt[item.Item2])));
                }

                eventObjects.Add(result);
            }

            return eventObjects;
        }

        /// <summary>
        /// Unlike the override below, this checks the View permission first. When no published view
        /// is visible, DefaultViewId is set to -1 rather than null.
        /// </summary>
        public Model GetUserSpecificModelInformation(long modelId)
        {
            this.SessionManager.CheckUserPermissionForModel(PermissionType.View, modelId);

            var model = GetModelInformation(modelId);

            var views = model.Views.Where(view => view.IsVisibleForCurrentUser(this)).ToList();
            var reports = model.Reports?.Where(report => report.IsVisibleForCurrentUser(this)) ?? Enumerable.Empty<Report>();
            var result = reports.ToList();

            model.Views = views;
            model.NViews = views.Count;
            model.Reports = result;
            model.NReports = result.Count;
            model.DefaultViewId = views.FirstOrDefault(view => view.PublishMode == PublishMode.Published)?.Id ?? -1;
            return model;
        }

        /// <summary>
        /// A null views list produces a model with no views, and DefaultViewId is null when none of
        /// the visible views is published.
        /// </summary>
        protected override Model GetUserSpecificModelInformation(Model modelInformation, IList<View> views)
        {
            var userViews = new List<View>();

            if (views != null)
            {
                foreach (var view in views)
                {
                    if (view.IsVisibleForCurrentUser(this))
                    {
                        userViews.Add(view);
                    }
                }
            }
            modelInformation.Views = userViews;
            modelInformation.NViews = userViews.Count;
            modelInformation.DefaultViewId = userViews.FirstOrDefault(view => view.PublishMode == PublishMode.Published)?.Id;

            return modelInformation;
        }

        /// <summary>
        /// Gets the event log
        /// </summary>
        /// <param name="operation">
        /// Operation
        /// </param>
        /// <param name="operationName">
        /// Operation name
        /// </param>
        /// <param name="objectCounts">
        /// Object counts
        /// </param>
        /// <param name="ids">
        /// Ids
        /// </param>
        /// <param name="applyObjectSelection">
        /// Apply object selection
        /// </param>
        /// <param name="parameters">
        /// Parameters
        /// </param>
        /// <param name="minimumPreProcessTypes">
        /// Minimum pre processing types
        /// </param>
        /// <param name="startupModelLoading">
        /// Startup model loading
        /// </param>
        /// <param name="allowloading">
        /// Allows loading
        /// </param>
        /// <returns>
        /// Event log
        /// </returns>
        private EventLog GetEventLog(
            SqlDatabaseOperation operation,
            string operationName,
            ObjectCounts objectCounts,
            ModelViewId ids,
            bool applyObjectSelection,
            IDictionary<string, string> parameters,
            Analysis.EventAnalysis.PreProcessTypes minimumPreProcessTypes = Analysis.EventAnalysis.PreProcessTypes.ModelLoaded,
            bool startupModelLoading = false,
            bool allowloading = true)
        {
            Log.WriteLogEntry($"Getting event log for ids: {ids}, operation: {operationName}");
            var modelId = ids.ModelId;
            var viewId = ids.ViewId;
            // A request that carries only a view id has its model id looked up from the view; an
            // unknown view throws.
            if (modelId == null)
            {
                modelId = operation.GetModelIdForViewId(viewId.Value);
                if (modelId == null)
                    throw UnsupportedOperation.Make($"Invalid view id: {viewId}", "Unsupported operation.");
            }

            EventLog eventLog = null;

            var retries = 0;

            var modelMetainfo = GetModelInformation(modelId.Value);

            //Check that the model is not deleted
            if ((modelMetainfo.Flags & 1) == 1)
                throw UnsupportedOperation.Make($"Model '{modelMetainfo.Name}' (id={modelId}) is deleted (moved to the recycle bin), and deleted models cannot be opened. Restored the model to open it.", "Unsupported operation.");

            // The suffix is part of every event log cache key, so logs for different suffix values
            // are cached apart. A null suffix is treated as empty.
            var eventLogKeySuffix = modelMetainfo.GetEventLogKeySuffix(this, startupModelLoading) ?? "";

            var analysisSettings = new AnalysisSettings(parameters);

            using (var timer = new DebugTimer("IM: Retrieve event log"))
            {
                // The log is loaded in full: MaximumCount 0, ids instead of names, all event
                // attributes. Per-request narrowing happens later in ApplyObjectSelection.
                var eventLogParameters = new EventAnalysisSettings
                {
                    MaximumCount = 0,
                    UseIdsInsteadOfNames = true,
                    IncludeEventIds = true,
                    IncludeCaseVariationRelations = true,
                    IncludeModelInformation = true,
                    IncludeCaseAttributeValues = true,
                    EnableResultCaching = false,
                    DisableEventLogPreProcessingInheritance = analysisSettings.DisableEventLogPreProcessingInheritance,
                    DisableEventLogCaching = analysisSettings.DisableEventLogCaching,
                    DisableMemoryFaultPointGeneration = _disableMemoryFaultPointGeneration,
                    ["SelectedEventAttributes"] = "*",
                    ["GetEventsOperationName"] = operationName
                };

                Func<CacheTypes, string, Func<EventLog>, Model, bool, EventLog> cacheGet;
                // With caching off, every call runs the loader again and nothing is stored, so
                // each request loads the log from the database.
                if (eventLogParameters.DisableEventLogCaching)
                {
                    ProgressHelper.AddMessage("In-memory: Event log caching disabled!", ProgressMessageType.Information);
                    cacheGet = (cacheType, key, elFunc, metainfo, boolstartupModelLoading) => elFunc();
                }
                else
                {
                    cacheGet = CacheGet;
                }
                ProgressHelper.ReportMemoryUsage();

                // With loading not allowed, only an already cached log is returned; null means it
                // is not in memory. The loop below is then skipped, because eventLog is set.
                if (!allowloading)
                {
                    eventLog = CacheGetIfAvailable<EventLog>(GetEventLogCacheKey(modelId.Value, viewId, eventLogKeySuffix));
                    if (eventLog == null)
                        return null;

                    CacheTouch<Model>(GetModelEventLogCacheKey(modelId.Value));
                }

				var first = eventLog == null;
				// GetFilterEventLog returns null after an InsufficientMemoryException it handled,
				// or after an abort it swallowed, so the load is tried again. Startup loading does
				// not loop, since it always returns null by design.
				while(first) // And if allowloading is true, it always gets true
                {
                    eventLog = GetFilterEventLog(
                        operation,
                        objectCounts,
                        modelId.Value,
                        viewId,
						startupModelLoading,
                        cacheGet,
                        eventLogKeySuffix,
                        modelMetainfo,
                        eventLogParameters,
                        ref retries);
					first = eventLog == null && !startupModelLoading;
                }

                if (eventLog == null)
                {
                    ProgressHelper.AddMessage($"In-memory: Filter event log not retrieved. ViewId={viewId}, ModelId={modelId.Value} {timer.GetElapsedTimeString()}.", ProgressMessageType.Information);
                    return eventLog;
                }
                ProgressHelper.AddMessage($"In-memory: Filter event log retrieved. ViewId={viewId}, ModelId={modelId.Value} {timer.GetElapsedTimeString()}.", ProgressMessageType.Information);
            }

            // The runtime selection produces a new, narrowed log, so the cached view log is not
            // changed.
            if (applyObjectSelection && parameters != null)
            {
                var usedMem = GC.GetTotalMemory(false);
                eventLog = eventLog.ApplyObjectSelection(
                    this,
                    operation,
                    parameters,
                    false,
                    null,
                    false,
                    minimumPreProcessTypes);
                var memAfter = GC.GetTotalMemory(false);
                ProgressHelper.AddMessage($"In-memory: Memory usage after applying runtime filter: {memAfter} bytes. Delta: {memAfter - usedMem} bytes.", ProgressMessageType.Information);
            }

            // objectCounts reports the counts of the log that is finally returned, after any
            // selection.
            objectCounts.OverrideWithValuesFrom(eventLog.ObjectCounts);

            eventLog.SetAccessed();
            eventLog.ModelInformation.Views = modelMetainfo.Views;

            return eventLog;
        }

        /// <summary>
        /// Gets filter event log
        /// </summary>
        /// <param name="operation">Database operation</param>
        /// <param name="objectCounts">Object counts</param>
        /// <param name="modelId">Model id</param>
        /// <param name="viewId">View ID</param>
        /// <param name="startupModelLoading">Startup model loading</param>
        /// <param name="cacheGet">Cache get</param>
        /// <param name="eventLogKeySuffix">Event log key suffix</param>
        /// <param name="modelInformation">Model information</param>
        /// <param name="eventLogParameters">Event log parameters</param>
        /// <param name="retries">Retires</param>
        /// <returns>Filter event log</returns>
        private EventLog GetFilterEventLog(
            SqlDatabaseOperation operation,
            ObjectCounts objectCounts,
            long modelId,
            long? viewId,
            bool startupModelLoading,
            Func<CacheTypes, string, Func<EventLog>, Model, bool, EventLog> cacheGet,
            string eventLogKeySuffix,
            Model modelInformation,
            EventAnalysisSettings eventLogParameters,
            ref int retries)
        {
            EventLog eventLog = null;
            var usedMem = GC.GetTotalMemory(false);
            // cacheCheckDone is true only if this call ran the loader itself. An abort raised
            // while waiting for a load started by another thread is swallowed, so the caller
            // retries; an abort of our own load is rethrown.
            bool cacheCheckDone = false;
            try
            {
                if (viewId != null)
                {
                    eventLog = cacheGet(
                        CacheTypes.Filters,
                        GetEventLogCacheKey(modelId, viewId, eventLogKeySuffix),
                        () =>
                        {
                            cacheCheckDone = true;
                            var modelEventLog = GetModelEventLogForUser(
                                operation,
                                objectCounts,
                                modelId,
                                startupModelLoading,
                                cacheGet,
                                eventLogKeySuffix,
                                modelInformation,
                                eventLogParameters,
                                ref usedMem);

                            // View event logs are not loaded during startup loading.
                            var loadViewEventLogs = !startupModelLoading;
                            var tmpViewInformation = GetView(
                                viewId.Value,
                                operation.Connection,
                                operation.Transaction,
                                new Dictionary<string, string> {{"IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture)}},
                                loadViewEventLogs);

                            // The view's filter rules are applied to the model log that belongs to
                            // the user, with model permissions already applied.
                            eventLog = tmpViewInformation.ProcessFilterRulesForFilter(operation, this, modelEventLog);

                            return eventLog;
                        },
                        modelInformation,
                        false);
                }
                else
                {
                    cacheCheckDone = true;
                    eventLog = GetModelEventLogForUser(
                        operation,
                        objectCounts,
                        modelId,
                        startupModelLoading,
                        cacheGet,
                        eventLogKeySuffix,
                        modelInformation,
                        eventLogParameters,
                        ref usedMem);

                    if (!startupModelLoading)
                    {
                        // The model permission is checked after the load, so a cached log is not
                        // returned to a user without View permission.
                        SessionManager.CheckUserPermissionForModel((PermissionType.View), ModelViewId.CreateForModel(modelId: modelId));
                    }
                }

                eventLog?.SetAccessed();
                var memAfter = GC.GetTotalMemory(false);
                ProgressHelper.AddMessage($"In-memory: Memory usage after applying filter: {memAfter} bytes. Delta: {memAfter - usedMem} bytes.", ProgressMessageType.Information);
            }
            catch (InsufficientMemoryException)
            {
                // After two memory failures, memory fault point generation is turned off for this
                // core instance and for later loads; the load is still retried.
                if (++retries >= 2)
                {
                    ProgressHelper.AddMessage(
                        $"In-memory: Unable to free enough memory for event log for model {modelId} to fit into physical memory. It is recommended that you increase the amount of physical memory available in the system. The performance of the ProcessAnalyzer server will be degradeded and could even stop working.",
                        ProgressMessageType.Warning);
                    eventLogParameters.DisableMemoryFaultPointGeneration = _disableMemoryFaultPointGeneration = true;
                }
                ProgressHelper.AddMessage(
                    $"In-memory: Not enough memory to store the requested event log for model {modelId} into memory cache. Clearing memory cache and retrying.",
                    ProgressMessageType.Information);
                ClearInMemoryCache(false);
            }
            catch (FaultException<OperationAborted>)
            {
                if (cacheCheckDone)
                    throw;
            }
			// Touching the model entry keeps the base model log alive in the cache while its
			// filtered logs are being used.
			CacheTouch<Model>(GetModelEventLogCacheKey(modelId));
            return eventLog;
        }

        /// <summary>
        /// Gets model event log for user
        /// </summary>
        /// <param name="operation">Database operation</param>
        /// <param name="objectCounts">Object counts</param>
        /// <param name="modelId">Model id</param>
        /// <param name="startupModelLoading">Startup model loading</param>
        /// <param name="cacheGet">Cache get</param>
        /// <param name="eventLogKeySuffix">Event log key suffix</param>
        /// <param name="modelInformation">Model information</param>
        /// <param name="eventLogParameters">Event log parameters</param>
        /// <param name="usedMem">Used memory</param>
        /// <returns>Model event log</returns>
        private EventLog GetModelEventLogForUser(
            SqlDatabaseOperation operation,
            ObjectCounts objectCounts,
            long modelId,
            bool startupModelLoading,
            Func<CacheTypes, string, Func<EventLog>, Model, bool, EventLog> cacheGet,
            string eventLogKeySuffix,
            Model modelInformation,
            EventAnalysisSettings eventLogParameters,
            ref long usedMem)
        {
            var modelEventLog = GetModelEventLog(
                operation,
                objectCounts,
                modelId,
                startupModelLoading,
                cacheGet,
                usedMem,
                modelInformation,
                eventLogParameters);
            usedMem = GC.GetTotalMemory(false);
            // Startup loading only fills the model cache and never builds per-user logs, so it
            // returns null; callers must expect null in that case.
            if (startupModelLoading)
                return null;

            // No model permissions to lock inside the event log.
            if (!modelEventLog.ModelInformation.HasInModelPermissions)
                return modelEventLog;

            // The per-user log is cached through CacheGet even when caching is disabled, because
            // this call does not go through cacheGet.
            var eventLog = CacheGet(
                CacheTypes.Filters,
                GetModelEventLogCacheKey(modelId, eventLogKeySuffix),
                () =>
                {
                    var userModelCacheContent = modelEventLog.ApplyModelPermissionsToEventLog(operation);
                    userModelCacheContent.SetAccessed();
					userModelCacheContent.IsModelEventLogForUser = true;
                    return userModelCacheContent;
                },
                modelInformation);

            return eventLog;
        }

        /// <summary>
        /// Gets model event log
        /// </summary>
        /// <param name="operation">Database operation</param>
        /// <param name="objectCounts">Object counts</param>
        /// <param name="modelId">Model id</param>
        /// <param name="startupModelLoading">Startup model loading</param>
        /// <param name="cacheGet">Cache get</param>
        /// <param name="usedMem">Used memory</param>
        /// <param name="modelInformation">Model information</param>
        /// <param name="eventLogParameters">Event log parameters</param>
        /// <returns>Model event log</returns>
        private EventLog GetModelEventLog(
            SqlDatabaseOperation operation,
            ObjectCounts objectCounts,
            long modelId,
            bool startupModelLoading,
            Func<CacheTypes, string, Func<EventLog>, Model, bool, EventLog> cacheGet,
            long usedMem,
            Model modelInformation,
            EventAnalysisSettings eventLogParameters)
        {
            EventLog eventLog;

			bool cacheCheckDone = false;
			//Repeat until we get the result or there are no deadlocks (multiple threads accessing the start loading are waiting for the same result to be produced)
			while(true)
			{
				try
				{
					eventLog = cacheGet(
						CacheTypes.Models,
						GetModelEventLogCacheKey(modelId),
						() =>
						{
							cacheCheckDone = true;
							ProgressHelper.AddMessage($"In-memory: Memory usage before loading event log: {usedMem} bytes.", ProgressMessageType.Information);
							EventLog result;
							long? operationId = null;
							try
							{
								var operationName = eventLogParameters["GetEventsOperationName"];

								var extraData = $"LoadingReason={operationName};StartupModelLoading={startupModelLoading};Events={modelInformation.NEvents};Cases={modelInformation.NCases};EventTypes={modelInformation.NEventTypes};MemoryBeforeLoading={usedMem}";
								operationId =
									StartOperation(
										SessionManager.CurrentServerSessionId,
										SessionManager.CurrentUserId == 0 ? (int?)null : SessionManager.CurrentUserId,
										SessionManager.CurrentUserIpAddress,
										modelInformation.ModelViewId,
										"Load Event Log",
										extraData, 0);

								// Every path out of the loader, including aborts, calls
								// ModelLoadingCompleted, so IsModelLoading never stays true for a
								// model after a failed load.
								ModelStartLoading(modelId);
								using (var timer = new DebugTimer("IM: Retrieve event log"))
								{
									objectCounts.NTotalEvents = modelInformation.NEvents;
									objectCounts.NTotalCases = modelInformation.NCases;
									objectCounts.NTotalEventTypes = modelInformation.NEventTypes;

									result = modelInformation.GetEventLog(
										this,
										operation,
										objectCounts,
										startupModelLoading,
										eventLogParameters);

									ProgressHelper.AddMessage($"In-memory: Model event log retrieved. ModelId={modelId} {timer.GetElapsedTimeString()}.", ProgressMessageType.Information);
								}

								result.SetAccessed();

								ModelLoadingCompleted(modelId);
								var memAfter = GC.GetTotalMemory(false);
								ProgressHelper.AddMessage($"In-memory: Memory usage after loading event log: {memAfter} bytes. Delta: {memAfter - usedMem} bytes.", ProgressMessageType.Information);
							}
							catch (FaultException<OperationAborted>)
							{
								ModelLoadingCompleted(modelId);
								Log.WriteLogEntry($"Load EventLog operation aborted. ModelId={modelId}", ProgressMessageType.Warning);
								if (operationId != null)
									CancelOperation(null, operationId.Value);

								throw;
							}
							catch (ThreadAbortException ex)
							{
								// The abort is reset so the thread can end the operation and
								// report an OperationAborted fault instead of dying.
								Thread.ResetAbort();
								ModelLoadingCompleted(modelId);
								Log.WriteLogEntry($"Load EventLog operation aborted (thread abort). ModelId={modelId}", ProgressMessageType.Warning);
								Log.WriteLogEntryForException(ex);
								if (operationId != null)
									CancelOperation(null, operationId.Value);

								throw OperationAborted.Make();
							}
							catch (Exception ex)
							{
								ModelLoadingCompleted(modelId);
								if (operationId != null)
									UpdateOperationException(operationId.Value, ex);
								Log.WriteLogEntry($"Load EventLog fails. ModelId={modelId}. Operation exception: " + ex, ProgressMessageType.Error);
								throw;
							}
							finally
							{
								// The operation record is ended in every case, also after cancel
								// or an exception update.
								if (operationId != null)
									EndOperation(new[] { operationId.Value });
							}

							return result;
						},
						modelInformation,
						startupModelLoading);
					break;
				}
				catch (FaultException<OperationAborted>)
				{
					if(cacheCheckDone)
						throw;
				}
			}

			return eventLog;
        }

        public override void LoadModelsOnStartup()
        {
            // Starts on a new thread so the service start is not blocked. The one-second delay
            // comes before the thread is created.
            Thread.Sleep(1000);
            // Start to a new background thread to avoid blocking the LoadServiceWorker thread, resulting to a service restart.
            new Thread(() =>
            {
                try
                {
                    int modelsLoaded = 0;
                    var modelIds = GetModelIdsWithoutPermissions(true, true);
                    Log.WriteLogEntry($"Startup: Scan {modelIds.Count} models.");

                    // Models are loaded in id order, with at most
                    // StartupModelLoadingMaxParallelism running at once. A model that fails is
                    // logged and does not stop the others.
                    var models = GetModelsWithoutPermissionCheck(modelIds)
                        .Where((model) => model.Configuration?.LoadOnStartup ?? false)
                        .OrderBy(item => item.Id)
                        .ToArray();
                    Log.WriteLogEntry($"Startup: Load {models.Length} models. Ids: {string.Join(",", models.Select(i => i.Id))}");

                    Parallel.ForEach(models, new ParallelOptions { MaxDegreeOfParallelism = StartupModelLoadingMaxParallelism, CancellationToken = ProgressHelper.CancellationToken }, model =>
                    {
                        // This increment is not atomic under parallel execution, so the logged
                        // count can be lower than the real number of models loaded.
                        modelsLoaded += LoadModel(model) ? 1 : 0;
                    });

                    Log.WriteLogEntry($"Startup: Model loading complete. {modelsLoaded} models loaded.");
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry("Startup: Model loading fails.", ProgressMessageType.Error);
                    Log.WriteLogEntryForException(ex);
                }
            })
            {
                Name = "Startup: Load models main thread"
            }.Start();
        }

        /// <summary>
        /// Loads one model.
        /// </summary>
        /// <param name="model">Model</param>
        private bool LoadModel(Model model)
        {
            var eventLogLoaded = false;
            Session.Session session = null;

            try
            {
                // The built-in session gets View and Modify permission on the model's project and
                // ManageSystem on group 0, which is enough to read the model without a user.
                session = SessionManager.InitializeForBuiltInSession($"LoadModelsOnStartup: ModelId={model.Id};ModelName={model.Name}", new Dictionary<long, HashSet<PermissionType>>
                {
                    // For background thread to read the event log by model permission check
                    {model.ProjectId, new HashSet<PermissionType> { PermissionType.View, PermissionType.Modify }},
                    {0, new HashSet<PermissionType>{PermissionType.ManageSystem}}   // and model group 0 to read the model by permissionwise
                });

                using (new ComplexOperationWrapper(session, new CoreClient(session), null, "Load event log on startup", $"ModelId={model.Id};ModelName={model.Name}"))
                {
                    using (var timer = new DebugTimer("Startup load event log"))
                    {
                        ProgressHelper.AddMessage($"Startup: Load model '{model.Name}' (id={model.Id}) start.");
                        //Loads the model
                        GetEventLog(ModelViewId.CreateForModel(modelId:model.Id), "Startup", true);
                        eventLogLoaded = true;
                        ProgressHelper.AddMessage($"Startup: Load model '{model.Name}' (id={model.Id}) completed {timer.GetElapsedTimeString()}.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry($"Startup: Model '{model.Name}' (id={model.Id}) loading fails", ProgressMessageType.Error);
                Log.WriteLogEntryForException(ex);
            }
            finally
            {
                try
                {
                    if (session != null)
                    {
                        // The session is logged off even when loading failed; a failure to log off
                        // is only logged.
                        SessionManager.LogOff(session.Id, session.UserIpAddress, session);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntry($"Startup: Session log off fails after model '{model.Name}' (id={model.Id}) loading.", ProgressMessageType.Error);
                    Log.WriteLogEntryForException(ex);
                }
            }
            return eventLogLoaded;
        }

        /// <inheritdoc />
        public override void ResetModelCache(long modelId, IDictionary<string, string> parameters = null)
        {
            // Model id 0 is rejected before any permission check or cache change.
            if (modelId == 0)
                throw UnsupportedOperation.Make("Invalid model id: " + modelId, "Unsupported operation.");

            Log.WriteLogEntry($"Reset model cache for model: {modelId}.");

            SessionManager.CheckUserPermissionForModel(PermissionType.View, modelId);

            // The cache is cleared before the reload. Without reload, the next request loads the
            // model again on demand.
            RemoveCachedDataForModel(modelId);

            if (Functions.GetParameterValueAsBool(parameters, "ReloadModel"))
            {
                // With a multi-threaded session manager the reload runs in the background, tied to
                // the foreground operation through its id; abort and errors are reported on that
                // operation only. Otherwise the reload runs on the calling thread.
                if (Session.SessionManager.Instance is Session.MultiThreadedSessionManager)
                {
                    var foregroundSession = Session.SessionManager.Instance.CurrentSession;
					var additionalData = $"ForegroundOperationId={foregroundSession.OperationId}";
                    new Thread((unused) =>
                    {
                        SessionManager.CreateBackgroundSession(foregroundSession);
						using (var op = new ComplexOperationWrapper(SessionManager.CurrentSession, new CoreClient(SessionManager.CurrentSession), null, "Reload event log", additionalData))
						{
							try
							{
								ReloadModel(modelId);
							}
							catch (FaultException<OperationAborted>)
							{
								op.OnOperationAborted();
								ProgressHelper.AddMessage("Reload event log background operation aborted", ProgressMessageType.Warning);
							}
							catch (Exception e)
							{
								op.OnException(e);
								ProgressHelper.AddMessage("Reload event log background operation exception" + ": " + e, ProgressMessageType.Error);
							}
						}
                    })
                    { IsBackground = true, Name = $"Load Eventlog thread ({modelId})" }.Start();
                }
                else
                {
                    ReloadModel(modelId);
                }
            }
        }

        /// <summary>
        /// Reloads a model
        /// </summary>
        /// <param name="modelId">ModelId</param>
        private void ReloadModel(long modelId)
        {
            using (var timer = new DebugTimer("IM: Reload event log"))
            {
                ProgressHelper.AddMessage($"In-memory: Reload event log. ModelId: {modelId}.", ProgressMessageType.Information);
                ((InMemoryCore) CoreInterface.Instance).GetEventLog(ModelViewId.CreateForModel(modelId: modelId), "Reload", false);
                ProgressHelper.AddMessage("In-memory: Event log reloaded " + timer.GetElapsedTimeString() + ".",ProgressMessageType.Information);
            }
#if INMEMORYCORE_OLDER_GETSINGLEANALYSIS // older GetSingleAnalysis; nothing calls it, AnalysisManager.GetSingleAnalysis builds
        }

        /// <inheritdoc />
        public override GenericAnalysis GetSingleAnalysis(
            SqlDatabaseOperation operation,
            ModelViewId ids,
            Model model,
            ObjectCounts objectCounts,
            bool boundToModel,
            IDictionary<string, string> parameters,
            EventLog eventLog = null)
        {
            var analysisType = Analysis.Utils.GetAnalysisTypeFromParameters(parameters, AnalysisType.Process);

            GenericAnalysis result;
            using (new DebugTimer(""))
            {
                OnCreatingAnalysis(operation, ids, boundToModel, parameters);

                result = GenerateAnalysis(analysisType, operation, ids, objectCounts, boundToModel, parameters, model, eventLog);
            }

            return OnAnalysisCreated(result, operation, ids, parameters);
#endif
        }

        protected override ObjectCounts GetObjectCounts(SqlDatabaseOperation operation, ModelViewId ids, IDictionary<string, string> parameters = null)
        {
            var objectCounts = new ObjectCounts();
            var eventLogParameters = new AnalysisSettings(parameters);
            GetEventLog(
                operation,
                "GetObjectCounts",
                objectCounts,
                ids,
                applyObjectSelection: false,
                parameters: new AnalysisSettings() {DisableEventLogCaching = eventLogParameters.DisableEventLogCaching, DisableEventLogPreProcessingInheritance = eventLogParameters.DisableEventLogPreProcessingInheritance},
                minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.ModelLoaded);
            return objectCounts;
        }

        public override long GetDefaultProcessStarterActivityId(SqlDatabaseOperation operation, ModelViewId ids)
        {
            return GetEventLog(operation, "GetDefaultProcessStarterActivityId", new ObjectCounts(), ids, applyObjectSelection: false, parameters: null).GetProcessStarterEventTypeId();
        }

        /// <inheritdoc />
        protected override bool CoreTypeSupportsResultCaching()
        {
            return true;
        }

        /// <inheritdoc />
        protected override IEnumerable<Activity> GetActivitiesCoreSpecific(ModelViewId ids, IDictionary<string, string> parameters)
        {
            var resultCounts = new ObjectCounts();
            return SqlDatabaseOperationBase.OperationWrapper(
                () => new SqlDatabaseOperation(ConnectionString) { SessionManager = SessionManager },
                (operation) => GetEventLog(operation, "GetActivitiesCoreSpecific", resultCounts, ids, applyObjectSelection: false, parameters: null).EventTypes.Values,
                "GetActivities");
        }

        protected override IEnumerable<AttributeType> CoreDependentGetAttributeTypes(ModelViewId ids, IDictionary<string, string> parameters)
        {
            // In-core: We need all the attribute types here to be able select 
            // attribute types also for those view that doesn't support those attribute types
            var eventLog = GetEventLog(ids, "AttributeTypes");
            return Functions.GetParameterValueAsBool(parameters, "VisibleAttributesOnly", true)
                ? eventLog.VisibleAttributes
                : eventLog.ModelInformation.AttributeTypes;
        }

        protected override string GetAnalysisKey(AnalysisType analysisType, ModelViewId ids, IDictionary<string, string> parameters)
        {
            var modelId = ids.ModelId;
            var model = GetModelInformation(modelId.Value);
            var eventLogKeySuffix = model.GetEventLogKeySuffix(this, false) ?? "";
            // The key holds model, view, key suffix, analysis type and all parameters, so a reload
            // with a new suffix never reuses old results. A missing view id shows up as -1.
            var key = $"AnalysisResult_{modelId ?? -1}_{ids.ViewId ?? -1}_{eventLogKeySuffix}_{analysisType}_";

			// Request-tracking ids are dropped so identical requests share a cache entry. The user
			// id is added so that results filtered by permissions are never shared between users.
			parameters = Functions.GetSafeParameters(parameters);

			// remove keys which doesn't effect the analysis result from analysis key comparison
			parameters.Remove("OperationId");
			parameters.Remove("RequestId");
			parameters.Remove("AnalysisResultId");
			
			// Add the current userid as this might affect the security.
			parameters["UserId"] = SessionManager.CurrentUserId.ToString(CultureInfo.InvariantCulture);
			
			key += parameters.ToStringWithEncodedContent();

            return key;
        }

        protected override List<FilterRule> CreateFilterRulesForSelection(SqlDatabaseOperation operation, ModelViewId ids, ViewFilterType filterType, HashSet<long> hiddenEventTypes, IDictionary<string, string> parameters)
        {
            //InCore: If we have activity paths, verify we have also RootEventType
            var selection = new ObjectSelection(parameters);
            // Activity paths need a root event type; 0 stands for an unset root and is replaced by
            // the process starter of the event log.
            if (selection.ActivityPaths != null && selection.ActivityPaths.Any() && selection.RootEventType == 0 /* Default root type */)
                selection.RootEventType = GetDefaultProcessStarterActivityId(operation, ids);

            // The event log is loaded only for complex selections; simple ones produce rules
            // without it.
            var eventLog = selection.HasNonEmptyComplexSelection
                    ? GetEventLog(operation, "CreateFilterRulesForSelection", new ObjectCounts(), ids, applyObjectSelection: false,
                    parameters: new Dictionary<string, string>())
                    : null;


            return selection.CreateFilterRules(filterType, SessionManager.CurrentUserId, ids, parameters, eventLog);
        }

        /// <inheritdoc />
        internal override Func<Type, long, string> GetObjectNameCache(SqlDatabaseOperation operation, long modelId)
        {
            // Just try if present in the cache. If not present, don't attempt to load complete model
            if (!CacheIsLoadingObjectWithKey<Model>(GetModelMetadataCacheKey(modelId)))
            {
                var objectCounts = new ObjectCounts();
                var eventLog = GetEventLog(operation, "GetObjectNameCache", objectCounts, ModelViewId.CreateForModel(modelId: modelId),
                applyObjectSelection: false, parameters: null, minimumPreProcessTypes: Analysis.EventAnalysis.PreProcessTypes.ModelLoaded, allowloading: false);
                if (eventLog != null)
                {
                    return (type, id) => eventLog.GetObjectName(type, id);
                }
            }

            return (type, id) => Convert.ToString(id, CultureInfo.InvariantCulture);
        }

        /// <inheritdoc />
        protected override void UpdateViewForModel(View view, bool created)
        {
            ProgressHelper.AddMessage(
                $"{(created ? "Creating" : "Updating")} view {view.Id} from model {view.ModelId}",
                ProgressMessageType.Information);

            // The lock serialises read-modify-write of the cached model metadata, so two
            // concurrent view updates do not overwrite each other.
            lock (_metaModelUpdateLock)
            {
                var modelInfo = GetModelInformation(view.ModelId.Value);
                var mustUpdateTheDefaultView = view.PublishMode == PublishMode.Published && modelInfo.DefaultViewId != view.Id;
                var views = modelInfo.Views?.ToList() ?? new List<View>();
                var viewIndex = views.FindIndex(v => v.Id == view.Id);
                if (viewIndex < 0)
                    views.Add(view);
                else
                    views[viewIndex] = view;
                modelInfo.Views = views;
                modelInfo.NViews = views.Count;

                // Publishing a view makes it the default and moves every other published view back
                // to Revision, so at most one view stays published.
                if (mustUpdateTheDefaultView)
                {
                    modelInfo.DefaultViewId = view.Id;
                    views.Where(v => v.Id != view.Id)
                        .Each(v => v.PublishMode = v.PublishMode == PublishMode.Published ? PublishMode.Revision : v.PublishMode);
                }

                var eventLog = CacheGetIfAvailable<EventLog>(GetModelEventLogCacheKey(view.ModelId.Value));
                if (eventLog != null)
                {
                    modelInfo.UpdateFromEventLog(eventLog.TopModelEventLog);
                }

                // InMemory: The SqlCore has already updated the changes in the database that we are caching 
                // in memory, but as this is an update in the views which don't affect the event log, we can 
                // fool the CacheSet to believe that ModelWriteTime has not changed. 
                // This allows us to make changes in the fields of modelInfo that do not affect the event log,
                // even if it was already loaded in memory, without dropping the existing event log.
                CacheSet(CacheTypes.ModelMetadata, GetModelMetadataCacheKey(modelInfo.Id), modelInfo, modelInfo);
            }
        }

        /// <summary>
        /// Static, so all core instances, including per-session copies, share one record of the
        /// models being loaded.
        /// </summary>
        static private readonly HashSet<long> ModelLoading = new HashSet<long>();

        private void ModelStartLoading(long modelId)
        {
            lock (ModelLoading)
                ModelLoading.Add(modelId);
        }

        private void ModelLoadingCompleted(long modelId)
        {
            lock (ModelLoading)
                ModelLoading.Remove(modelId);
        }
        public bool IsModelLoading(long modelId)
        {
            lock (ModelLoading)
                return ModelLoading.Contains(modelId);
        }
    }
}
