/*
 * Streams data frames from a producer to a consumer through a two-stage TPL Dataflow pipeline. Add
 * posts frames into a buffer block, which feeds a transform block that turns each frame into an
 * in-memory SimpleDataTable by calling the frame's own Collect. The first added frame fixes the
 * schema (column types, role mappings, primary and foreign keys) that the properties expose.
 * Writers end the stream with Complete or Fail, and readers then call Collect either once for all
 * rows or repeatedly for one chunk at a time. Log entries queued by AddLog are flushed through
 * LogWriterAction on every Collect, and registered callbacks run when reading finishes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Selvano.Utils
{
    public class DataFlow : IDataFrame, IDisposable
    {
        /// <summary>
        /// Each instance gets its own GUID, formatted without dashes.
        /// </summary>
        public string Id = $"DataFlow: {Guid.NewGuid():N}";

        public const string PARAMETER_DATAFLOW_COLLECT_CHUNK = "CollectChunk";
        public const string PARAMETER_DATAFLOW_TIMEOUT_MS = "Timeout";

        private readonly BufferBlock<IDataFrame> _bufferBlock;
        private readonly TransformBlock<IDataFrame, SimpleDataTable> _inMemoryDataFrameTransformBlock;
        /// <summary>
        /// CallCompletedCallbacks runs these in the order they were registered.
        /// </summary>
        private List<Action<DataFlow>> _onCompletedCallbacks = new List<Action<DataFlow>>();

        private ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> _columnTypes;

        /// <summary>
        /// Writing is marked complete by Complete or Fail. Reading is marked complete only when a
        /// Collect sees that the pipeline has drained. IsCompleted needs both.
        /// </summary>
        private volatile bool _isWritingCompleted;
        private volatile bool _isReadingCompleted;
        public bool IsCompleted => _isWritingCompleted && _isReadingCompleted;

        /// <summary>
        /// Stays true until a non-empty frame is sent. Collect uses it to return an empty table
        /// that carries the schema instead of null.
        /// </summary>
        public bool IsEmpty = true;

        public long? ProjectId = null;

        private Dictionary<ColumnRole, string> _columnRoleMappings;
        public Dictionary<ColumnRole, string> ColumnRoleMappings
        {
            get { return _columnRoleMappings; }
            set { throw UnsupportedOperation.Make("Setting ColumnRoleMappings for a DataFlow is not supported"); }
        }

        private HashSet<string> _primaryKey;
        public ICollection<string> PrimaryKey
        {
            // Until a frame has been added, each call returns a new empty set, so changes made to
            // it are not kept.
            get { return _primaryKey ?? new HashSet<string>(StringComparer.InvariantCultureIgnoreCase); }
            set { throw UnsupportedOperation.Make("Setting PrimaryKey for a DataFlow is not supported"); }
        }

        private IList<DataTableConfiguration.ForeignKey> _foreignKeys;
        public IList<DataTableConfiguration.ForeignKey> ForeignKeys
        {
            get { return _foreignKeys ?? new List<DataTableConfiguration.ForeignKey>(); }
            set { throw UnsupportedOperation.Make("Setting ForeignKeys for a DataFlow is not supported"); }
        }

        public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> ColumnTypes => _columnTypes;

        private readonly ConcurrentQueue<JObject> _generatedLog = new ConcurrentQueue<JObject>();

        /// <summary>
        /// Empty when no frame has been added yet, because the schema is still unknown.
        /// </summary>
        [JsonIgnore] public IList<string> ColumnLabels => (IList<string>) ColumnTypes?.Select(col => col.Key).ToList() ?? Array.Empty<string>();

        public bool HasError => _exception != null || _error != null;
        public string Error
        {
            get
            {
                if (!HasError)
                {
                    return null;
                }
                // An explicit string error takes precedence over a captured exception.
                return _error ?? _exception.SourceException.ToString();
            }
            set
            {
                _error = value;
            }
        }

        public DataFlow(int? boundedCapacity = null)
        {
            var cancellationTokenSource = ProgressHelper.CancellationTokenSource;
            // Use bounded buffers in dataflow to only send something to the next node if the next node has the capacity to process it.
            // set a shared cancellation token so that all dataflows can be cancelled using this token
            var bufferBlockOptions = new DataflowBlockOptions();
            var transformBlockOptions = new ExecutionDataflowBlockOptions();
            if (cancellationTokenSource != null)
            {
                bufferBlockOptions.CancellationToken = cancellationTokenSource.Token;
            }
            if (boundedCapacity != null)
            {
                // The capacity is split evenly between the two blocks. For example, 10 allows 5
                // items in each block, and integer division drops an odd remainder.
                bufferBlockOptions.BoundedCapacity = boundedCapacity.Value / 2;
                transformBlockOptions.BoundedCapacity = boundedCapacity.Value / 2;
            }
            _bufferBlock = new BufferBlock<IDataFrame>(bufferBlockOptions);
            // Each frame's rows are read here by calling its Collect with no parameters.
            _inMemoryDataFrameTransformBlock = new TransformBlock<IDataFrame, SimpleDataTable>(idf => idf.Collect(), transformBlockOptions);
            // Propagating completion lets the transform block finish once the buffer is completed
            // and emptied. Readers rely on this to detect the end of the stream.
            _bufferBlock.LinkTo(_inMemoryDataFrameTransformBlock, new DataflowLinkOptions { PropagateCompletion = true });
        }

        /// <summary>
        /// Builds an unbounded flow holding one frame. It is not completed, so a writer still has
        /// to call Complete before reading can finish.
        /// </summary>
        public DataFlow(IDataFrame df) : this()
        {
            Add(df);
        }

        ~DataFlow()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
        }

        public DataFlow MakeCopy()
        {
            throw UnsupportedOperation.Make("Creating a copy of a DataFlow is not supported");
        }

        public DataFlow Add(IDataFrame df)
        {
            if (_isWritingCompleted)
            {
                throw UnsupportedOperation.Make("Adding an object to a completed DataFlow is not supported");
            }
            // Nested flows are refused, since the transform stage would otherwise call the inner
            // flow's Collect.
            if (df is DataFlow)
            {
                throw UnsupportedOperation.Make("Adding a DataFlow into another DataFlow is not supported");
            }
            // Only the first frame defines the schema. The metadata of later frames is ignored.
            if (_columnTypes == null)
            {
                _columnTypes = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>(df.ColumnTypes);
                _columnRoleMappings = df.ColumnRoleMappings != null ? new Dictionary<ColumnRole, string>(df.ColumnRoleMappings) : null;
                _primaryKey = new HashSet<string>(df.PrimaryKey, StringComparer.InvariantCultureIgnoreCase);
                _foreignKeys = new List<DataTableConfiguration.ForeignKey>(df.ForeignKeys);
            }
            // An empty table still supplies the schema above, but it is not sent downstream and
            // leaves IsEmpty unchanged.
            if (df is SimpleDataTable dt && dt.Rows.Count == 0)
            {
                return this;
            }
            IsEmpty = false;
            // With a bounded capacity, SendAsync waits for room in the buffer, so this call blocks
            // the writer. A cancellation of the shared token ends that wait by throwing.
            _bufferBlock.SendAsync(df).Wait(ProgressHelper.CancellationToken);
            return this;
        }

        public DataFlow AddLog(string logChunk)
        {
            // The chunk must be a JSON array of objects. Entries before a non-object entry are
            // already queued when the FormatException is thrown.
            foreach (var entry in JArray.Parse(logChunk))
            {
                if (entry.Type != JTokenType.Object)
                {
                    throw new FormatException($"Log entry given in as unsupported JSON object type: {entry.Type}");
                }
                _generatedLog.Enqueue((JObject) entry);
            }
            return this;
        }

        public SimpleDataTable Collect(IDictionary<string, string> parameters = null)
        {
            return Collect(ProgressHelper.CancellationToken, parameters);
        }

        public SimpleDataTable Collect(CancellationToken cancellationToken, IDictionary<string, string> parameters = null)
        {
            // Once the end of the stream has been reported, further calls return null.
            if (_isReadingCompleted)
            {
                return null;
            }
            // read from a dataflow in two different ways: all at once or a chunk at a time. The configuration is passed using a dictionary structure.
            int? timeout = parameters.GetNullableParameterValue<int>(PARAMETER_DATAFLOW_TIMEOUT_MS, null);
            bool collectChunk = parameters.GetParameterValueAsBool(PARAMETER_DATAFLOW_COLLECT_CHUNK, false);
            SimpleDataTable result;
            if (collectChunk)
            {
                result = Collect(cancellationToken, timeout, CollectOneChunkAsync);
            }
            else
            {
                if (timeout != null)
                {
                    throw UnsupportedOperation.Make("Timeout parameter is not supported when collecting all rows from a DataFlow");
                }
                result = Collect(cancellationToken, null, CollectAllAsync);
            }
            // Logs are flushed even when the read timed out or returned nothing.
            WriteLogEntries();
            // In chunk mode errors are not thrown, so the caller has to check HasError.
            if (!collectChunk && HasError)
            {
                throw UnsupportedOperation.Make($"Error occurred while reading from DataFlow: {Error}");
            }
            // If the stream ended without any non-empty frame, the caller gets an empty table with
            // the schema rather than null. In chunk mode this happens on the call that detects the
            // end, and the next call returns null through the check at the top.
            if (result == null && _isReadingCompleted && ColumnTypes != null && IsEmpty)
            {
                result = new SimpleDataTable()
                {
                    ColumnTypes = ColumnTypes
                };
            }
            return result;
        }

        public static void ExtractLogEntryParts(JObject entry, out DateTime timeStamp, out string message, out ErrorCode errorCode)
        {
            timeStamp = (DateTime) entry["timestamp"];
            message = (string) entry["message"];
            var errorCodeStr = (string) entry["errorCode"];
            // A missing errorCode means Success. An unknown name makes Enum.Parse throw.
            errorCode = errorCodeStr == null ? ErrorCode.Success : Enum.Parse<ErrorCode>(errorCodeStr);
        }

        private void WriteLogEntries()
        {
            void WriteLogEntry(JObject entry)
            {
                ExtractLogEntryParts(entry, out var timeStamp, out var message, out var errorCode);
                LogWriterAction?.Invoke("DataFlow/On-premise", timeStamp, message, errorCode);
            }

            while (_generatedLog.TryDequeue(out var entry))
            {
                WriteLogEntry(entry);
            }
        }

        /// <summary>
        /// Runs the async reader synchronously and blocks the calling thread. A timeout adds a
        /// linked source that cancels after that many milliseconds, so either the caller's token or
        /// the timer can stop the read. A cancellation that arrives as TaskCanceledException
        /// becomes a null result.
        /// </summary>
        private SimpleDataTable Collect(CancellationToken cancellationToken, int? timeout, Func<CancellationToken, Task<SimpleDataTable>> asyncFunc)
        {
            var linkedCancellationToken = cancellationToken;
            CancellationTokenSource linkedCancellationSource = null;
            if (timeout != null)
            {
                linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linkedCancellationSource.CancelAfter(timeout.Value);
                linkedCancellationToken = linkedCancellationSource.Token;
            }
            try
            {
                return asyncFunc(linkedCancellationToken).GetAwaiter().GetResult();
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            finally
            {
                linkedCancellationSource?.Dispose();
            }
        }

        private Task<bool> IsOutputAvailable(CancellationToken cancellationToken)
        {
            return _inMemoryDataFrameTransformBlock.OutputAvailableAsync(cancellationToken);
        }

        private Task<SimpleDataTable> Receive(CancellationToken cancellationToken)
        {
            return _inMemoryDataFrameTransformBlock.ReceiveAsync(cancellationToken);
        }

        private async Task<SimpleDataTable> CollectOneChunkAsync(CancellationToken cancellationToken)
        {
            try
            {
                // False means the transform block has completed and emptied: the writer finished
                // and every frame was delivered.
                if (await IsOutputAvailable(cancellationToken))
                {
                    return await Receive(cancellationToken);
                }
                // The buffer's completion is awaited before reading is marked done and the
                // callbacks run.
                await _bufferBlock.Completion;
                _isReadingCompleted = true;
                CallCompletedCallbacks();
                return null;
            }
            catch (TaskCanceledException)
            {
                // Cancellation is logged as a non-error and rethrown, so the outer Collect turns
                // it into null.
                Log.WriteLogEntry("Task canceled", ErrorCode.Success, null, "CollectOneChunkAsync");
                throw;
            }
        }

        private async Task<SimpleDataTable> CollectAllAsync(CancellationToken cancellationToken)
        {
            SimpleDataTable result = null;
            try
            {
                while (await IsOutputAvailable(cancellationToken))
                {
                    var partialResult = await Receive(cancellationToken);
                    if (result == null)
                    {
                        result = partialResult;
                        // The first chunk becomes the accumulator. Its rows are materialised into
                        // a list before later chunks are appended to it.
                        partialResult.Rows = partialResult.Rows.ToList();
                    }
                    else
                    {
                        result.AddRows(partialResult.Rows);
                    }
                }
                // As in chunk mode, the end is confirmed before the completion state and callbacks
                // are set.
                await _bufferBlock.Completion;
                _isReadingCompleted = true;
                CallCompletedCallbacks();
                return result;
            }
            catch (TaskCanceledException)
            {
                Log.WriteLogEntry("Task canceled", ErrorCode.Success, null, "CollectAllAsync");
                throw;
            }
        }

        public DataFlow Complete()
        {
            // Completing the buffer lets queued frames drain through the transform. Add throws
            // from now on.
            _bufferBlock.Complete();
            _isWritingCompleted = true;
            return this;
        }

        public DataFlow Fail(Exception ex)
        {
            // The exception is captured with its stack trace so Error can report the original
            // source exception; it is stored first so a reader woken by the end of the stream sees it.
            _exception = ExceptionDispatchInfo.Capture(ex);
            _bufferBlock.Complete();
            _isWritingCompleted = true;
            return this;
        }

        public DataFlow Fail(string error)
        {
            // The first string error is kept only once the flow is fully completed. Before a
            // reader has finished, a later call overwrites it.
            if (IsCompleted && HasError)
            {
                return this;
            }
            _error = error;
            _bufferBlock.Complete();
            _isWritingCompleted = true;
            return this;
        }

        private ExceptionDispatchInfo _exception;
        private string _error;

        public bool IdleTimeoutTriggered = false;

        /// <summary>
        /// Marks the flow as failed and runs the completion callbacks at once, without waiting for
        /// a reader. A reader reaching the end runs them again, so the same callback may be invoked
        /// twice.
        /// </summary>
        public void OnIdleTimeout()
        {
            IdleTimeoutTriggered = true;
            Fail("Connection to DataFlow data source was lost");
            CallCompletedCallbacks();
        }

        /// <summary>
        /// Receives the context, timestamp, message and error code of each queued log entry. When
        /// it is null, the entries are still dequeued, so they are dropped.
        /// </summary>
        public Action<string, DateTime, string, ErrorCode> LogWriterAction;

        private void CallCompletedCallbacks()
        {
            foreach (var action in _onCompletedCallbacks)
            {
                action(this);
            }
        }

        public void RegisterOnCompletedCallback(Action<DataFlow> callback)
        {
            _onCompletedCallbacks.Add(callback);
        }

        public static void WriteClientSideLogEntry(Action<string, ErrorCode> writeLogAction, string context, DateTime timeStamp, string message, ErrorCode errorCode)
        {
            // A null or empty context falls back to the server label.
            if (string.IsNullOrEmpty(context))
            {
                context = $"DataFlow/Server";
            }
            // The parts are joined with a space and a tab, and the timestamp uses the round-trip
            // "O" format.
            writeLogAction($"{context} \t{timeStamp:O} \t{message}", errorCode);
        }
    }
}
