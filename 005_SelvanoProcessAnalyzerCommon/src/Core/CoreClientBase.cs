using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;
using System.Globalization;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// This class holds methods that both in-memory and remote porta use
    /// </summary>
    public abstract class CoreClientBase : IDisposable, IProgressHandler
    {
        /// <summary>
        /// Disposed together with this client in Dispose.
        /// </summary>
        public ComplexOperationWrapper OperationWrapper { get; set; }

        /// <summary>
        /// Another thread/may set this one if it wants to abort the pending calculation...
        /// </summary>
        public abstract bool OperationCanceled { get; protected set; }

        /// <summary>
        /// CancellationTokenSource can be used to cancel operation to a server.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        /// <summary>
        /// Must be called after operation is completed or also when interrupted/aborted to close the progress log dialog and notify the position manager
        /// </summary>
        public abstract void FinishProgressHandler();

        /// <summary>
        /// Captured when the client is built, not when an operation starts, so OperationDetails
        /// shows the client's creation time in invariant culture.
        /// </summary>
        public DateTime StartTime { get; } = DateTime.Now;

        private readonly Session.Session currentSession;

        protected internal CoreClientBase(Session.Session currentSession)
        {
            this.currentSession = currentSession;
        }

        public virtual long InitializeProgressHandler(ModelViewId ids, string operationName, object additionalData)
        {
            // Null becomes an empty string so callers can format the name without checks. The base
            // class does not issue an operation id, so it returns 0.
            this.CurrentOperationName = operationName ?? "";
            return 0;
        }

        public string CurrentOperationName { get; private set; }
        public string CurrentUserName => currentSession.LogOnName;
        public string OperationLocation { get; set; }

        public string OperationDetails => $"{StartTime.ToString(CultureInfo.InvariantCulture)} {this.OperationLocation}";

        public abstract long GetCurrentOperationId();

        public abstract bool OnException(Exception exception);

        public abstract void CancelOperation();

        public abstract void OnOperationAborted();

        public abstract void CheckIfOperationCanceled();

        public abstract long InitializeProgressHandler(ModelViewId ids, string operationName, string addtitionalData, long maxValue, bool isConnectionAttempt);
        public abstract void IncreaseProgressMaximum(long amount, bool ensureMinimumRemainingSteps = false);
        public abstract void AdvanceProgress(long amount = 1);
        public abstract void AddMessage(string messageType, string message, bool forced = false);
        public abstract void UpdateLastMessagePollingTime(DateTime lastMessagePollingTime);
        public abstract void HideProgress();
        public abstract void SetProgressTopMost(bool isTopMost);
        public abstract void OnFirstOperationProgressReceived(OperationProgress progress);
        public abstract void PushProgressLevel();
        public abstract void PopProgressLevel();

        public void Dispose()
        {
            // The token source is disposed before the wrapper.
            CancellationTokenSource?.Dispose();
            OperationWrapper?.Dispose();
        }
    }
}
