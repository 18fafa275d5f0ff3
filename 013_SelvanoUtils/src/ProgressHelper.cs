namespace Selvano.Utils {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.Linq;
  using System.Threading;

  /// <summary>
  /// Adds a new level to progress stack trace.
  /// </summary>
  public class ProgressLevel : IDisposable {
    /// <summary>
    /// Increments progress level counter.
    /// </summary>
    public ProgressLevel() {
      ProgressHelper.PushProgressLevel();
    }

    /// <summary>
    /// Finalizes this object.
    /// </summary>
    ~ProgressLevel() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // Only Dispose pops the level, and an undisposed level is never popped. Create it in a using
      // block on the thread that owns the handler.
      if (disposing) {
        ProgressHelper.PopProgressLevel();
      }
    }
  }

  /// <summary>
  /// Handles progress messages for current thread.
  /// </summary>
  public class ProgressHelper : IDisposable {
    /// <summary>
    /// Thread-wide progress handler.
    /// </summary>
    [ThreadStatic]
    private static IProgressHandler handler;
    [ThreadStatic]
    private static ISqlDatabaseOperation databaseOperation;
    [ThreadStatic]
    private static CancellationTokenSource cancellationTokenSource;

    public static ISqlDatabaseOperation DatabaseOperation => databaseOperation;

    /// <summary>
    /// Cancelled when the operation of this thread is found aborted; null when the thread has no operation.
    /// </summary>
    public static CancellationTokenSource CancellationTokenSource => cancellationTokenSource;

    public static CancellationToken CancellationToken => cancellationTokenSource?.Token ?? CancellationToken.None;

    /// <summary>
    /// The handler is per thread. Other threads see null, and every static call here does nothing
    /// there.
    /// </summary>
    public static IProgressHandler Handler {
      get => handler;
      set => handler = value;
    }

    /// <summary>
    /// Used by client.
    /// </summary>
    public long OperationId { get; private set; }

    /// <summary>
    /// Name of operation used by client.
    /// </summary>
    public string OperationName { get; private set; }

    /// <summary>
    /// Additional data used by client.
    /// </summary>
    public static string OperationDetails => Handler == null ? "" : Handler.OperationDetails ?? "";

    public ModelViewId ModelViewId { get; private set; }

    public static string PrettyCurrentOperationName => Handler == null ? "" : $"{Handler.CurrentOperationName} ({Handler.GetCurrentOperationId()})";

    private static string HandlerUserName => Handler == null ? "" : Handler.CurrentUserName;

    public static string PrimaryUserName { private get; set; }

    public static string PrettyCurrentUserName {
      get {
        if (Handler == null) {
          // Null if no primary user name has been set.
          return PrimaryUserName;
        }

        return HandlerUserName;
      }
    }

    public static List<Func<string, string>> _logMessageFormatterFunctions = new List<Func<string, string>>();

    public ICollection<Exception> Exceptions = new List<Exception>();

    /// <summary>
    /// Initializes this object.
    /// </summary>
    /// <param name="progressHandler">Handler used for this operation.</param>
    /// <param name="ids">My progress parameter.</param>
    /// <param name="operationName">Progress name.</param>
    /// <param name="additionalData">Free form text in logs.</param>
    /// <param name="maxValue">Maximum progress value.</param>
    /// <param name="isConnectionAttempt">Whether the operation is a connection attempt.</param>
    public ProgressHelper(IProgressHandler progressHandler, ModelViewId ids, string operationName, string additionalData, long maxValue, bool isConnectionAttempt) {
      OperationName = operationName;
      this.ModelViewId = ids;
      // If initialization throws, the thread keeps its previous handler. On success, any earlier
      // handler on this thread is replaced without being finished.
      OperationId = progressHandler.InitializeProgressHandler(ids, operationName, additionalData, maxValue, isConnectionAttempt);
      handler = progressHandler;
      cancellationTokenSource = new CancellationTokenSource();
    }

    /// <summary>
    /// Finalizes handlers.
    /// </summary>
    ~ProgressHelper() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // The finalizer passes false and does nothing, since it runs on the finalizer thread, whose
      // thread-static handler is not this operation's.
      if (disposing) {
        Finish();
        handler = null;
        cancellationTokenSource = null;
      }
    }

    public void Finish() {
      // The field is cleared before finishing, so calls made while the handler finishes see no
      // handler, and a second Finish or Dispose does nothing. It acts on the calling thread's
      // handler, not necessarily the one this instance set.
      var finishedHandler = handler;
      handler = null;
      finishedHandler?.FinishProgressHandler();
    }

    /// <summary>
    /// Advances progress by given value 1 by default.
    /// </summary>
    /// <param name="amount">Progress value.</param>
    /// <param name="ensureMinimumRemainingSteps">To allow near to end normal advance that didn't go to end.</param>
    public static void IncreaseProgressMaximum(long amount, bool ensureMinimumRemainingSteps = false) {
      handler?.IncreaseProgressMaximum(amount, ensureMinimumRemainingSteps);
    }

    /// <summary>
    /// Advances progress by given value 1 by default.
    /// </summary>
    /// <param name="amount">Progress value.</param>
    public static void AdvanceProgress(long amount = 1) {
      handler?.AdvanceProgress(amount);
    }
    /// <summary>
    /// Adds a message to current operation.
    /// </summary>
    /// <param name="message">Client readable message without log timestamps or formatting.</param>
    /// <remarks>
    /// Message will be sent to current thread's progress handler and 
    /// notifications will be sent to all other clients too.
    /// </remarks>
    public static void AddPreFormattedMessage(string message) {
      // Sent as given, with no formatter functions and no CreateMessage wrapping.
      Log.WriteLogEntry(message);
      handler?.AddMessage("Client:", message);
    }

    private static string ProcessMessage(string message) {
      if (!_logMessageFormatterFunctions.Any()) {
        return message;
      }

      // Formatters run in registration order, each receiving the previous one's output. The list
      // is shared by all threads.
      _logMessageFormatterFunctions.Each(func =>
      {
        message = func(message);
      });

      return message;
    }

    /// <summary>
    /// Adds a message to current log target with given category.
    /// </summary>
    /// <param name="message">Message text to be transferred.</param>
    /// <param name="errorCode">Error code for the log entry</param>
    /// <remarks>
    /// Message will be sent to current thread's progress handler and
    /// notifications will be sent to all other clients too.
    /// </remarks>
    /// <param name="source">Name of the calling method the log entry is written under (methodName is the same).</param>
    public static void AddMessage(string message, ErrorCode errorCode = ErrorCode.Notification, string source = null, string methodName = null) {
      message = ProcessMessage(message);
      var module = source ?? methodName;
      if (module == null) Log.WriteLogEntry(message, errorCode, null, 2);
      else Log.WriteLogEntry(message, errorCode, null, module);
      var outputMesage = OperationProgress.CreateMessage(message, errorCode);

      handler?.AddMessage("Client:", outputMesage);
    }

    /// <summary>
    /// Adds a message as AddMessage does, logged under the given module name; a forced message
    /// reaches the client even when the handler would leave it out, a hidden one only goes to the log.
    /// </summary>
    public static void AddMessage(string module, string message, ErrorCode errorCode = ErrorCode.Notification, bool forced = false, bool hideMessage = false) {
      message = ProcessMessage(message);
      Log.WriteLogEntry(message, errorCode, null, module);
      if (hideMessage) return;
      var outputMessage = OperationProgress.CreateMessage(message, errorCode);

      handler?.AddMessage("Client:", outputMessage, forced);
    }

    public static void AddMessage(IProgressHandler pHandler, string message, ErrorCode errorCode = ErrorCode.Notification) {
      // This overload skips the formatter functions and sends to the given handler rather than the
      // thread's own.
      Log.WriteLogEntry(message, errorCode, null, 2);
      var outputMessage = OperationProgress.CreateMessage(message, errorCode);
      pHandler?.AddMessage("Client:", outputMessage);
    }

    /// <summary>
    /// Creates a message (and an error log entry) for the given exception.
    /// </summary>
    /// <param name="exception">Exception whose message to format to message.</param>
    public static void AddMessageForException(Exception exception) {
      Log.WriteLogEntryForException(exception, skipFrames: 2);
      // The log gets the full exception, while the client sees only its Message.
      var message = OperationProgress.CreateMessage(exception.Message, ErrorCode.Error);
      handler?.AddMessage("Client:", message, false);
    }

    /// <summary>
    /// Updates progress location used in error message creation.
    /// </summary>
    /// <param name="location">Location in code decribed in this message.</param>
    public static void UpdateProgressLocation(string location) {
      // Logged and sent as a message before the location is stored.
      AddMessage(location, ErrorCode.Notification);
      if (handler != null) {
        handler.OperationLocation = location;
      }
    }

    /// <summary>
    /// Checks whether the operation has been aborted, or the token cancelled.
    /// </summary>
    public static void CheckOperationAborted(CancellationToken cancellationToken) {
      if (cancellationToken.IsCancellationRequested) {
        throw OperationAborted.Make();
      }

      CheckOperationAborted();
    }

    /// <summary>
    /// Checks whether the operation has been aborted.
    /// </summary>
    public static void CheckOperationAborted() {
      if (handler != null && handler.OperationCanceled) {
        cancellationTokenSource?.Cancel();
        throw OperationAborted.Make();
      }

      // Reached only when not canceled. Advancing by zero leaves the value unchanged but still
      // calls the handler.
      AdvanceProgress(0);
    }

    /// <summary>
    /// Called when exception is thrown during progress.
    /// </summary>
    /// <param name="exception">Thrown exception.</param>
    /// <returns>If exception is not implemented and it was likely fatal it is better to return true and 
    ///   terminate the progress. Some autonomized actions can be otherwise also.</returns>
    public bool OnException(Exception exception) {
      // False when this thread has no handler.
      return handler != null && handler.OnException(exception);
    }

    public static void SetDatabaseOperation(ISqlDatabaseOperation operation) {
      // The first operation wins; later calls are ignored until that same instance is cleared.
      if (databaseOperation == null) {
        databaseOperation = operation;
      }
    }

    public static void ClearDatabaseOperation(ISqlDatabaseOperation operation) {
      // Only the instance that was set can clear it, compared by reference.
      if (ReferenceEquals(databaseOperation, operation)) {
        databaseOperation = null;
      }
    }

    /// <summary>
    /// Hides progress bar until it is shown again.
    /// </summary>
    public static void HideProgress() {
      handler?.HideProgress();
    }

    /// <summary>
    /// Pushes a new progress level.
    /// </summary>
    public static void PushProgressLevel() {
      handler?.PushProgressLevel();
    }

    /// <summary>
    /// Pops last progress level added.
    /// </summary>
    public static void PopProgressLevel() {
      handler?.PopProgressLevel();
    }

    /// <summary>
    /// Stores exception that occurred on client.
    /// </summary>
    public void OnClientException(Exception exception) {
      Exceptions.Add(exception);
    }

    public static void SetProgressTopMost(bool isTopMost) {
      handler?.SetProgressTopMost(isTopMost);
    }

    public static void ReportMemoryUsage() {
      var memoryUsed = GC.GetTotalMemory(false);
      var totalPhysicalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
      // Managed heap size from the GC, without forcing a collection, against total physical RAM.
      // For example, 536870912 of 17179869184 bytes gives 3.125, shown as 3.1%.
      var percentageOfTotalPhysicalMemoryUsed = 100d * memoryUsed / totalPhysicalMemory;
      AddMessage($"MemoryCache: {memoryUsed} bytes of memory used out of {totalPhysicalMemory} bytes (={Math.Round(percentageOfTotalPhysicalMemoryUsed, 1)}%).");
    }

    public static void AddMessageSuffixFunction(Func<string, string> func) {
      _logMessageFormatterFunctions.Add(func);
    }

    public static void RemoveMessageSuffixFunction(Func<string, string> func) {
      // Removes only the first equal delegate. Pass the same instance given to
      // AddMessageSuffixFunction, since a new lambda may not compare equal.
      _logMessageFormatterFunctions.Remove(func);
    }
  }

  /// <summary>
  /// Kinds of progress messages, as the error codes that ProgressHelper.AddMessage takes.
  /// </summary>
  public static class ProgressMessageType {
    public const ErrorCode Information = ErrorCode.Information, Warning = ErrorCode.Warning, Error = ErrorCode.Error;
  }
}
