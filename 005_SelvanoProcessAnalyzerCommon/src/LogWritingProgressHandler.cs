/*
 * Relays a script run's operation lifecycle as text lines: starting, finishing, failing and
 * aborting an operation each write one line naming it, and every added message is written
 * unchanged. Cancellation sets OperationCanceled and cancels the inherited token source, after
 * which CheckIfOperationCanceled throws. Progress counts and display calls do nothing.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Progress handler of a run outside the service (the script launcher): its operation, messages
    /// and exceptions are written with the given writer; it keeps no progress of its own.
    /// </summary>
    public class LogWritingProgressHandler : CoreClientBase
    {
        private readonly Action<string> _write;

        public LogWritingProgressHandler(Action<string> write, ISessionManager sessionManager) : base(sessionManager?.CurrentSession)
        {
            _write = write;
        }

        public override bool OperationCanceled { get; protected set; }

        /// <summary>
        /// maxValue and isConnectionAttempt are dropped; the shorter base overload gets the ids,
        /// name and data and supplies the returned id.
        /// </summary>
        public override long InitializeProgressHandler(ModelViewId ids, string operationName, string addtitionalData, long maxValue, bool isConnectionAttempt)
        {
            _write($"{operationName} started.");
            return base.InitializeProgressHandler(ids, operationName, addtitionalData);
        }

        public override void FinishProgressHandler() => _write($"{CurrentOperationName} finished.");

        public override long GetCurrentOperationId() => 0;

        public override bool OnException(Exception exception)
        {
            // Interpolating the exception writes its ToString, so the type, message and stack
            // trace all reach the log.
            _write($"{CurrentOperationName} failed: {exception}");
            return false;
        }

        public override void CancelOperation()
        {
            // The flag is set before Cancel so that token callbacks, which run inside Cancel,
            // already see it.
            OperationCanceled = true;
            CancellationTokenSource.Cancel();
        }

        public override void OnOperationAborted() => _write($"{CurrentOperationName} aborted.");

        public override void CheckIfOperationCanceled()
        {
            if (OperationCanceled)
                throw new OperationCanceledException(CurrentOperationName);
        }

        /// <summary>
        /// messageType and forced are ignored, so every message is written regardless of its type.
        /// </summary>
        public override void AddMessage(string messageType, string message, bool forced = false) => _write(message);

        /// <summary>
        /// These progress and display calls have nothing to update without a progress display.
        /// </summary>
        public override void IncreaseProgressMaximum(long amount, bool ensureMinimumRemainingSteps = false) { }
        public override void AdvanceProgress(long amount = 1) { }
        public override void UpdateLastMessagePollingTime(DateTime lastMessagePollingTime) { }
        public override void HideProgress() { }
        public override void SetProgressTopMost(bool isTopMost) { }
        public override void OnFirstOperationProgressReceived(OperationProgress progress) { }
        public override void PushProgressLevel() { }
        public override void PopProgressLevel() { }
    }
}
