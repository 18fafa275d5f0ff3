using Newtonsoft.Json.Linq;

namespace Selvano.Utils
{
    /// <summary>
    /// One operation of a session with its progress: while it lives, the progress of the thread goes
    /// to the given handler and the session knows the operation id.
    /// </summary>
    public class ComplexOperationWrapper : IComplexOperationWrapper, IDisposable
    {
        private readonly ISession _session;
        private readonly long? _previousSessionOperationId;
        private readonly IProgressHandler _progressHandler;

        /// <param name="additionalData">Text, or structured data that is written to the logs as JSON.</param>
        public ComplexOperationWrapper(IProgressHandler progressHandler, ModelViewId id, string operationName, object additionalData = null)
            : this(null, progressHandler, id, operationName, additionalData as string ?? (additionalData == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(additionalData)))
        {
        }

        public ComplexOperationWrapper(ISession session, IProgressHandler progressHandler, ModelViewId id, string operationName, string additionalData = null)
        {
            _session = session;
            _progressHandler = progressHandler;
            StartTime = DateTime.Now;
            progressHandler.OperationWrapper = this;
            ProgressHelper = new ProgressHelper(progressHandler, id, operationName, additionalData, 0, false);
            if (_session != null)
            {
                _previousSessionOperationId = _session.OperationId;
                _session.OperationId = ProgressHelper.OperationId;
            }
        }

        public ProgressHelper ProgressHelper { get; }

        public long OperationId => ProgressHelper.OperationId;

        public DateTime StartTime { get; }

        public bool Canceled => _progressHandler.OperationCanceled;

        /// <summary>
        /// Data the operation leaves for its end record; null when none.
        /// </summary>
        public JToken OperationData { get; set; }

        /// <summary>
        /// Adds the properties of the object to the operation's data.
        /// </summary>
        public void AppendData(object data)
        {
            var operationData = OperationData as JObject ?? new JObject();
            operationData.Merge(JObject.FromObject(data));
            OperationData = operationData;
        }

        public bool OnException(Exception exception)
        {
            return ProgressHelper.OnException(exception);
        }

        public void OnOperationAborted()
        {
            _progressHandler.OnOperationAborted();
        }

        public void Dispose()
        {
            ProgressHelper.Dispose();
            if (_session != null)
            {
                _session.OperationId = _previousSessionOperationId;
            }
        }
    }
}
