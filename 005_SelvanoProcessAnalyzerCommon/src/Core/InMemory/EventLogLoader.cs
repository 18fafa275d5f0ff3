/*
 * Loads a model's event log into memory inside a built-in session operation and keeps enough state
 * to cancel it, wait for it, or identify it from other threads. LoadEventLog registers the
 * operation with the session manager and runs the work through PaContext.OperationWrapper. The
 * callback records the executing thread and operation id, which Cancel, Join and IsRunningInThread
 * then rely on. GetEventLog reads the raw data, preprocesses it and applies calculated attributes,
 * then writes counts and metadata back to the database and the model manager. Loaders can be
 * chained through a parent, and IsLoadingModel walks that chain.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    public class EventLogLoader
    {
        private readonly InMemoryCore _inMemoryCore;
        private readonly Model _modelInformation;
        /// <summary>
        /// Both stay null until the operation callback starts executing, so Cancel and Join do
        /// nothing before that point.
        /// </summary>
        private Thread? _loaderThread;
        private long? _operationId;
        /// <summary>
        /// Optional loader that led to this one; only IsLoadingModel reads it.
        /// </summary>
        private EventLogLoader? _parent;

        internal EventLogLoader(InMemoryCore inMemoryCore, Model model, EventLogLoader? parent = null)
        {
            _inMemoryCore = inMemoryCore;
            _modelInformation = model;
            _parent = parent;
        }

        /// <summary>
        /// The returned log is the one assigned inside the nested callbacks. It is null unless that
        /// callback has run by the time StartBuiltInSessionOperation returns.
        /// </summary>
        internal EventLog LoadEventLog(ObjectCounts objectCounts, long modelId, long usedMem, EventLogLoadingSettings eventLogParameters)
        {
            EventLog eventLog = null;
            try
            {
                string name = "Load model '" + _modelInformation.Name + "'";
                string operationName = eventLogParameters.OperationName;
                (string, string, long? NEvents, long? NCases, long? NEventTypes, long UsedMemoryBytes) environment = (_modelInformation.Name, operationName, _modelInformation.NEvents, _modelInformation.NCases, _modelInformation.NEventTypes, usedMem);
                string operationType = "Load Model";

                _inMemoryCore.SessionManager.StartBuiltInSessionOperation(_inMemoryCore, _modelInformation.ModelViewId, () =>
                {
                    PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                    {
                        try
                        {
                            using (var debug = new DebugTimer("Load event log"))
                            {
                                // Recorded here, on the thread that actually runs the load, so
                                // other threads can cancel it, join it or compare against it.
                                _loaderThread = Thread.CurrentThread;
                                _operationId = _inMemoryCore.SessionManager.CurrentOperationId;
                                ProgressHelper.AddMessage($"In-memory: Memory usage before loading event log: {usedMem} bytes.");
                                ProgressHelper.AddMessage("Loading event log for model '" + _modelInformation.Name + "' started.");

                                // save initial object counts to variable
                                objectCounts.NTotalEvents = _modelInformation.NEvents;
                                objectCounts.NTotalCases = _modelInformation.NCases;
                                objectCounts.NTotalEventTypes = _modelInformation.NEventTypes;


                                // read event log
                                eventLog = GetEventLog(dbContext, eventLogParameters: eventLogParameters);
                                eventLog.SetAccessed();
                                var memAfter = GC.GetTotalMemory(false);
                                ProgressHelper.AddMessage(
                                    $"In-memory: Memory usage after loading event log: {memAfter} bytes. Delta: {memAfter - usedMem} bytes.");
                                ProgressHelper.AddMessage(
                                    $"Loading event log for model '{_modelInformation.Name}' completed {debug.GetElapsedTimeString()}.");

                                return 0;
                            }
                        }
                        catch (ThreadInterruptedException threadInterrupted)
                        {
                            // A thread interruption is treated as a user cancellation. The
                            // registered operation is cancelled if its id was already recorded,
                            // and an OperationAborted is raised instead.
                            Log.WriteLogEntry($"Load EventLog operation aborted (thread abort: {threadInterrupted.Message}). ModelId={modelId}", ErrorCode.Cancelled);
                            if (_operationId.HasValue)
                            {
                                _inMemoryCore.OperationManager.CancelOperation(null, [_operationId.Value], false);
                            }
                            throw OperationAborted.Make("Operation was cancelled by a user.", ExceptionCodes.OperationCancelled);
                        }

                    }, "InMemoryCore.GetEventLog");
                }, name, operationType, environment);
                return eventLog;

            }
            catch (FaultException<OperationAborted>)
            {
                // An aborted load is reported with a different code, so a model view that needs
                // this model can tell that its dependency was cancelled.
                Log.WriteLogEntry($"Model loading operation aborted. ModelId={modelId}", ErrorCode.Cancelled);
                throw OperationAborted.Make("Operation was cancelled because required model loading was cancelled by a user.", ExceptionCodes.ModelReferencedInModelViewWasCancelled);
            }
            catch (Exception ex)
            {
                Log.WriteLogEntry($"Model loading failed. ModelId={modelId}. Operation exception: " + ex, ErrorCode.Error);
                // Any other failure is logged with the full exception and rethrown unchanged,
                // which keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: read, preprocess, apply calculated attributes, then
        /// update the stored counts and metadata. Calculated attributes depend on the preprocessing
        /// done first.
        /// </summary>
        private EventLog GetEventLog(PaContext dbContext, EventLogLoadingSettings eventLogParameters)
        {
            var modelId = _modelInformation.ModelId.Value;
            using var readTimer = new DebugTimer("Retrieve event log");
            ProgressHelper.AddMessage($"EventLog: Start read from data source. ModelId={modelId}.");
            var loader = new EventLogDataLoader(_inMemoryCore, _modelInformation);
            EventLog eventLog = loader.LoadData(eventLogParameters);
            ProgressHelper.AddMessage($"EventLog: Data read from data source completed. ModelId={modelId} {readTimer.GetElapsedTimeString()}.");

            // preprocesses the event log so that calculated event and case attributes work.
            var preProcess = EventLog.PreProcessTypes.ModelEventLog;
            // ModelEventLog preprocessing always runs. Case preprocessing is added only when the
            // model has calculated case attributes, giving ModelEventLog | Cases in that case.
            if (eventLog.ModelInformation.HasCalculatedCaseAttributes)
            {
                preProcess |= EventLog.PreProcessTypes.Cases;
            }
            eventLog.PreProcess(preProcess, false);
            ProgressHelper.AddMessage($"EventLog: Preprocessing completed. ModelId={modelId} {readTimer.GetElapsedTimeString()}.");
            // create calculated attributes
            eventLog.ApplyCalculatedAttributesToEventLog();
            ProgressHelper.AddMessage($"EventLog: Apply calculated attribute completed. ModelId={modelId} {readTimer.GetElapsedTimeString()}.");
            // The counts stored in the database are corrected only for models whose configuration
            // has a data source.
            if (_modelInformation.Configuration?.DataSource != null)
            {
                // double check and fix model data sizes: number of events, number of coases etc.
                dbContext.UpdateModelInformation(modelId, eventLog.ObjectCounts, eventLog.EventAttributeTypes.Count(), eventLog.CaseAttributeTypes.Count());
            }
            // The local model object is refreshed from the loaded log first, and then the
            // refreshed object is handed to the model manager.
            _modelInformation.UpdateFromEventLog(eventLog);
            ProgressHelper.AddMessage($"EventLog: Update model metadata. ModelId={modelId} {readTimer.GetElapsedTimeString()}.");
            _inMemoryCore.ModelManager.UpdateModelInformation(_modelInformation);
            ProgressHelper.AddMessage($"EventLog: Model event log retrieved. ModelId={modelId} {readTimer.GetElapsedTimeString()}.");
            return eventLog;
        }

        /// <summary>
        /// Does nothing until the running operation has recorded its id. Unlike the interrupt
        /// handler, this cancels through InMemoryCore directly.
        /// </summary>
        public void Cancel()
        {
            if (_operationId.HasValue)
            {
                _inMemoryCore.CancelOperation(null, [_operationId.Value]);
            }
        }

        public void Join()
        {
            // Blocks until the loader thread ends, and returns immediately if no thread has been
            // recorded yet.
            _loaderThread?.Join();
        }

        public bool IsRunningInThread(Thread thread)
        {
            // Compares thread references. Before loading starts, this is true only when null is
            // passed.
            return _loaderThread == thread;
        }

        public bool IsLoadingModel(long modelId)
        {
            // Checks this loader's model and then each parent in turn. For example, a loader for
            // model 5 whose parent loads model 7 returns true for 7.
            return _modelInformation.Id == modelId || (_parent != null && _parent.IsLoadingModel(modelId));
        }
    }
}
