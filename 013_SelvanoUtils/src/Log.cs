using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using log4net.Util;

namespace Selvano.Utils {
  /// <summary>
  /// Logging and tracing facility.
  /// </summary>
  /// <remarks>
  /// Example call:
  /// 
  ///   <code>Log.WriteLogEntry("Loaded dimension " + dimensionName, module);</code>
  ///
  /// </remarks>
  public class Log {
    /// <summary>
    /// Namespace of the data contracts that the service sends.
    /// </summary>
    public const string Namespace = "http://www.selvano.com/ns/";

    /// <summary>
    /// The host's logger factory, for the classes that log through Microsoft.Extensions.Logging;
    /// null until the host sets it.
    /// </summary>
    public static Microsoft.Extensions.Logging.ILoggerFactory Factory { get; set; }

    public static Microsoft.Extensions.Logging.ILogger GetLogger<T>() {
      return Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<T>(Factory);
    }

    /// <summary>
    /// Severity of a log entry for the exception: an aborted operation is a warning, as is an
    /// error in what the user gave (unless userErrorsAsWarnings is off); the rest are errors.
    /// </summary>
    public static ErrorCode GetExceptionSeverity(Exception exception, bool userErrorsAsWarnings = true) {
      if (exception is OperationCanceledException || exception is FaultException<OperationAborted>) {
        return ErrorCode.Warning;
      }

      var userError = exception is FaultException<UserInputErrorOperation> || exception is FaultException<UnauthorizedAccess> ||
                      exception is FaultException<UnsupportedOperation>;
      return userError && userErrorsAsWarnings ? ErrorCode.Warning : ErrorCode.Error;
    }

    private static string _processName;

    /// <summary>
    /// Should command line -LogFilePath parameter setting be accepted?
    /// </summary>
    public static bool EnableCommandLineLogFilePath { private get; set; }

    /// <summary>
    /// Returns logfile path to be whereever the configuration says it is.
    /// </summary>
    /// <param name="applicationConfiguration">Application configuration.</param>
    /// <returns>Logfile name.</returns>
    public static string GetConfiguredLogFilePath(ApplicationSettingsBase applicationConfiguration) {
      // With the flag off, only the stored setting is read, and the indexer throws if no
      // LogFilePath setting is defined.
      return EnableCommandLineLogFilePath
        ? Functions.GetApplicationParameter(applicationConfiguration, "LogFilePath", "")
        : applicationConfiguration["LogFilePath"].ToString();
    }

    /// <summary>
    /// The prototype of a function that can be registered with the RegisterLogWriter method.
    /// </summary>
    /// <param name="timeStamp">Timestamp for logged event.</param>
    /// <param name="module">Name of module where event is being logged.</param>
    /// <param name="message">Message to be logged.</param>
    /// <param name="errorCode">Value indicating severity of message.</param>
    /// <param name="eventId">Id for logging event (mainly for Windows Event log).</param>
    /// <param name="exception">Exception to be logged.</param>
    public delegate void LogWriterProcedure(DateTime timeStamp, string module, string message, ErrorCode errorCode, int eventId = 0, Exception exception = null);

    /// <summary>
    /// Initializes members.
    /// </summary>
    /// <param name="enableTraceLogWriter">Register Trac log writer also.</param>
    private Log(bool enableTraceLogWriter = true) {
      if (enableTraceLogWriter) {
        // The singleton is built with this parameter left true, so trace output is on by default
        // in every process.
        logWriters += TraceLogWriter;
      }
    }

    /// <summary>
    /// Event of writing log entry.
    /// </summary>
    private event LogWriterProcedure logWriters;

    /// <summary>
    /// Enable debugging log entries.
    /// </summary>
    public static bool EnableDebugLog = true;

    /// <summary>
    /// Writes given entry to the log.
    /// </summary>
    /// <param name="message">Message to be written.</param>
    /// <param name="errorCode">What kind of a log entry is this?</param>
    /// <param name="exception">Exception to be automatically extracted to string and attached to the message.</param>
    /// <param name="skipFrames">How many method frames to skip when determining the calling method.</param>
    /// <param name="source">Name of the calling method to log instead of the one found on the stack (also given as functionName, nameOfCaller or context).</param>
    public static void WriteLogEntry(string message, ErrorCode errorCode = ErrorCode.Success, Exception exception = null, int skipFrames = 1,
      string source = null, string functionName = null, string nameOfCaller = null, string context = null) {
      // Wrappers that call this on behalf of another method pass a larger skipFrames, as
      // ProgressHelper does with 2.
      var module = source ?? functionName ?? nameOfCaller ?? context ?? Functions.ExtractCallingMethodName(skipFrames);
      Instance.CallLogWriter(DateTime.Now, module, message, errorCode, 0, exception);
    }

    /// <summary>
    /// Writes given entry to the log with given event Id.
    /// </summary>
    /// <param name="message">Message to be written.</param>
    /// <param name="eventId">Id for logging event (mainly for Windows Event log).</param>
    /// <param name="errorCode">What kind of a log entry is this?</param>
    /// <param name="exception">Exception to be automatically extracted to string and attached to the message.</param>
    public static void WriteLogEntry(string message, int eventId, ErrorCode errorCode = ErrorCode.Success, Exception exception = null) {
      // This overload always uses one frame, so it cannot skip a wrapper's frame.
      var module = Functions.ExtractCallingMethodName(1);
      Instance.CallLogWriter(DateTime.Now, module, message, errorCode, eventId, exception);
    }

    /// <summary>
    /// Writes given entry to the log under the given module name.
    /// </summary>
    public static void WriteLogEntry(string message, ErrorCode errorCode, Exception exception, string module) {
      Instance.CallLogWriter(DateTime.Now, module, message, errorCode, 0, exception);
    }

    /// <summary>
    /// Writes given exception to the log with a message of its own.
    /// </summary>
    public static void WriteLogEntryForException(Exception e, string logMessage, ErrorCode errorCode = ErrorCode.Error, int skipFrames = 1) {
      WriteLogEntry(logMessage, errorCode, e, skipFrames + 1);
    }

    /// <summary>
    /// Writes given exception to the log with the message and additionalMessage, under the module and
    /// function (or method) name when given. Without an errorCode the severity is defaultErrorCode, or
    /// that of GetExceptionSeverity.
    /// </summary>
    public static void WriteLogEntryForException(Exception exception, string message, ErrorCode? errorCode, string module = null,
      bool userErrorsAsWarnings = true, string functionName = null, ErrorCode? defaultErrorCode = null, string methodName = null,
      string additionalMessage = null) {
      var source = string.Join(".", new[] { module, functionName ?? methodName }.Where(part => !string.IsNullOrEmpty(part)));
      var text = string.Join(" ", new[] { message, additionalMessage }.Where(part => !string.IsNullOrEmpty(part)));
      Instance.CallLogWriter(DateTime.Now, source.Length > 0 ? source : Functions.ExtractCallingMethodName(1), text,
        errorCode ?? defaultErrorCode ?? GetExceptionSeverity(exception, userErrorsAsWarnings), 0, exception);
    }

    /// <summary>
    /// Writes given exception to the log under the given module and function name.
    /// </summary>
    public static void WriteLogEntryForException(string module, string functionName, Exception e, ErrorCode errorCode = ErrorCode.Error) {
      Instance.CallLogWriter(DateTime.Now, module + "." + functionName, "", errorCode, 0, e);
    }

    /// <summary>
    /// Writes given exception to the log.
    /// </summary>
    /// <param name="e">Exception to be logged.</param>
    /// <param name="errorCode">What kind of a log entry is this?</param>
    /// <param name="skipFrames">How many method frames to skip when determining the calling method.</param>
    public static void WriteLogEntryForException(Exception e, ErrorCode errorCode = ErrorCode.Error, int skipFrames = 1) {
      // The message is empty, so the entry's text comes only from the exception.
      WriteLogEntry("", errorCode, e, skipFrames);
    }

    /// <summary>
    /// Registers given function as a log writer. The method will be called whenever WriteLogEntry
    /// is called.
    /// </summary>
    /// <param name="logWriter">Log writer procedure.</param>
    public static void RegisterLogWriter(LogWriterProcedure logWriter) {
      Instance.logWriters += logWriter;
    }

    /// <summary>
    /// Unregisters the given log writer, or unregisters all log writers.
    /// </summary>
    /// <param name="logWriter">LogWriter to be unregistered (or null for removing all log writers.</param>
    public static void UnregisterLogWriter(LogWriterProcedure logWriter = null) {
      if (logWriter == null) {
        // Clears every writer, including the trace writer added by the constructor. TraceLogWriter
        // is private, so outside code cannot register it again.
        Instance.logWriters = null;
      } else {
        Instance.logWriters -= logWriter;
      }
    }

    /// <summary>
    /// Calls log writer delegate with given fields as parameters.
    /// </summary>
    /// <param name="module">Name of module where event is being logged.</param>
    /// <param name="message">Message to be logged.</param>
    /// <param name="errorCode">Value indicating severity of message.</param>
    /// <param name="eventId">Id for logging event (mainly for Windows Event log).</param>
    /// <param name="exception">Exception to be logged.</param>
    /// <param name="timeStamp">Timestamp to log.</param>
    private void CallLogWriter(DateTime timeStamp, string module, string message, ErrorCode errorCode, int eventId = 0,
      Exception exception = null) {
      // Writers run in registration order on the caller's thread. If one throws, the later writers
      // are skipped and the exception reaches the caller of WriteLogEntry.
      logWriters?.Invoke(timeStamp, module, message, errorCode, eventId, exception);
    }

    /// <summary>
    /// Converts time to string using ISO 8601 time format (as used by log files).
    /// </summary>
    /// <param name="timeStamp">Time to be converted to text.</param>
    /// <returns>Time in log file format.</returns>
    public static string TimeToString(DateTime timeStamp) {
      // The round-trip "O" format keeps seven fractional digits, plus the offset for local times
      // or Z for UTC, independent of the current culture.
      return timeStamp.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns process name.
    /// </summary>
    /// <returns>Process name.</returns>
    private static string GetProcessName() {
      // Looked up once and cached for the rest of the process.
      if (_processName != null) {
        return _processName;
      }

      _processName = Process.GetCurrentProcess().ProcessName;
      return _processName;
    }

    /// <summary>
    /// Formats given fields to a single log line.
    /// </summary>
    /// <param name="timeStamp">Timestamp for logged event.</param>
    /// <param name="module">Name of module where event is being logged.</param>
    /// <param name="message">Message to be logged.</param>
    /// <param name="errorCode">Value indicating severity of message.</param>
    /// <param name="eventId">Id for logging event (mainly for Windows Event log).</param>
    /// <param name="exception">Exception to be logged.</param>
    /// <param name="verbose">Add process Id and thread Id to the line?</param>
    /// <returns>A formatted log line (without newline characters.</returns>
    public static string FieldsToString(DateTime timeStamp, string module, string message, ErrorCode errorCode,
      int eventId = 0, Exception exception = null, bool verbose = true) {
      message = AddExceptionInfo(message, module, exception);

      if (!verbose) {
        return string.Format(CultureInfo.InvariantCulture, "{0} \t{1} \t{2} \t{3}", TimeToString(timeStamp),
          errorCode,
          module,
          message);
      }

      var currentProcess = Process.GetCurrentProcess();

      // Verbose lines have eight fields ending with the event ID; the short form above has four.
      // Each separator is a space followed by a tab. Fields are not escaped, so a message
      // containing tabs or line breaks splits the columns.
      return string.Format(CultureInfo.InvariantCulture, "{0} \t{1} \t{2} \t{3} \t{4} \t{5} \t{6} \t{7}",
        TimeToString(timeStamp),
        GetProcessName(),
        currentProcess.Id,
        Thread.CurrentThread.ManagedThreadId,
        errorCode,
        module,
        message,
        eventId);
    }

    /// <summary>
    /// Formats given fields to a single log line.
    /// </summary>
    /// <param name="timeStamp">Timestamp for logged event.</param>
    /// <param name="module">Name of module where event is being logged.</param>
    /// <param name="message">Message to be logged.</param>
    /// <param name="errorCode">Value indicating severity of message.</param>
    /// <param name="eventId">Id for logging event (mainly for Windows Event log).</param>
    /// <param name="exception">Exception to be logged.</param>
    /// <param name="verbose">Add process Id and thread Id to the line?</param>
    /// <returns>A formatted log line (with final newline character).</returns>
    public static string FieldsToLine(DateTime timeStamp, string module, string message, ErrorCode errorCode,
      int eventId = 0, Exception exception = null, bool verbose = true) {
      return FieldsToString(timeStamp, module, message, errorCode, eventId, exception, verbose) + Environment.NewLine;
    }

    /// <summary>
    /// A LogWriter that writes all given fields in a line to the Trace log (such as Visual Studio OUTPUT window).
    /// </summary>
    /// <param name="timeStamp">Timestamp for logged event.</param>
    /// <param name="module">Name of module where event is being logged.</param>
    /// <param name="message">Message to be logged.</param>
    /// <param name="errorCode">Value indicating severity of message.</param>
    /// <param name="eventId">Id for logging event (mainly for Windows Event log).</param>
    /// <param name="exception">Exception to be logged.</param>
    private static void TraceLogWriter(DateTime timeStamp, string module, string message, ErrorCode errorCode,
      int eventId = 0, Exception exception = null) {
      // && binds tighter than ||. With EnableDebugLog off, only Notification, Debug and Success
      // entries are dropped; warnings, errors and the rest still reach the trace.
      if (EnableDebugLog ||
          errorCode != ErrorCode.Notification && errorCode != ErrorCode.Debug && errorCode != ErrorCode.Success) {
        Trace.Write(FieldsToLine(timeStamp, module, message, errorCode, eventId, exception));
      }
    }

    /// <summary>
    /// Sets given string to the Trace log as such (no timestamps etc).
    /// </summary>
    /// <param name="message">String to set to the Trace log.</param>
    public static void WriteTrace(string message) {
      if (EnableDebugLog) {
        Trace.Write(message);
      }
    }

    /// <summary>
    /// Registers file log writer to the given file.
    /// </summary>
    /// <param name="filename">Log filename.</param>
    /// <returns>LogWriterProcedure to be used for unregistering the log writer.</returns>
    public static LogWriterProcedure RegisterFileLogWriter(string filename) {
      // Setting up the log file parameters.
      GlobalContext.Properties["LogFileName"] = Path.GetFileName(filename);
      // Set before Configure so that the log4net configuration can use these properties when it
      // sets up the file.
      GlobalContext.Properties["LogFilePath"] = filename;
      GlobalContext.Properties["LogFileDirectory"] = Path.GetDirectoryName(filename);

      // Read configuration from app.config. If the configuration reading fails, disable logging.
      var firstConfigurationMessage = log4net.Config.XmlConfigurator.Configure().Cast<LogLog>().FirstOrDefault();
      // Only this one log4net message disables file logging; any other first message, or none at
      // all, still registers the writer. Callers get null back in that case and must allow for it.
      if (firstConfigurationMessage?.Message.Contains("Failed to find configuration section 'log4net' in the application's .config file.") == true) {
        // Disabling log4net log.
        WriteLogEntry("Failed to read log4net configuration. log4net log writing disabled.");
        return null;
      }

      // Retrieves a log object to write log to.
      var log = LogManager.GetLogger(string.Format("{0}({1})", GetProcessName(), Process.GetCurrentProcess().Id));

      var fileLogWriter =
        new LogWriterProcedure((timeStamp, module, message, errorCode, eventId, exception) => {
          // Convert exception to message.
          if (exception != null) {
            // When an exception is given, its text replaces the caller's message instead of being
            // appended to it.
            message = ConvertExceptionToMessage(exception);
          }

          // Set "Module" parameter.
          GlobalContext.Properties["Module"] = module;

          // GlobalContext is process-wide, so the Module property set above holds whichever module
          // logged last, from any thread.
          switch (errorCode) {
            case ErrorCode.Error:
              if (log.IsErrorEnabled) {
                log.Error(message);
              }

              break;
            case ErrorCode.FatalError:
              if (log.IsFatalEnabled) {
                log.Fatal(message);
              }

              break;
            case ErrorCode.Information:
              if (log.IsInfoEnabled) {
                log.Info(message);
              }

              break;
            case ErrorCode.Warning:
              if (log.IsWarnEnabled) {
                log.Warn(message);
              }

              break;
            // Debug, Notification, Success and any unlisted code end up here, and they are written
            // only while EnableDebugLog is set.
            default:
              if (EnableDebugLog && log.IsDebugEnabled) {
                log.Debug(message);
              }

              break;
          }
        });

      // Joins the same multicast as the trace writer. Keep the returned delegate to unregister
      // exactly this writer.
      RegisterLogWriter(fileLogWriter);
      return fileLogWriter;
    }

    /// <summary>
    /// Converts the given exception to message.
    /// </summary>
    /// <param name="exception">Exception to be converted.</param>
    /// <returns>Exception text without stack frame lines, followed by the stack trace.</returns>
    private static string ConvertExceptionToMessage(Exception exception) {
      var msg = exception.ToString();
      // Drops every line that begins with three spaces, which are the stack frame lines of
      // Exception.ToString, inner exceptions included. Only the outer exception's StackTrace is
      // added back at the end.
      msg = Regex.Replace(msg, "^   .*$", string.Empty, RegexOptions.Multiline);
      msg = Regex.Replace(msg, "--- End of stack trace from previous location where exception was thrown ---",
        string.Empty);
      // Collapses each run of CR and LF into a single LF, so the blank lines left by the removals
      // disappear and the result uses LF only.
      msg = Regex.Replace(msg, @"[\r\n]+", "\n", RegexOptions.Multiline);
      msg += exception.StackTrace;

      return msg;
    }

    /// <summary>
    /// Formats given message, module name, and exception into a single line including
    /// information about exception.
    /// </summary>
    /// <param name="message">Message to extend with exception information if available.</param>
    /// <param name="module">Module name where logging takes place.</param>
    /// <param name="exception">Exception occurred.</param>
    /// <returns>Given message and exception.</returns>
    private static string AddExceptionInfo(string message, string module, Exception exception) {
      if (exception == null) {
        return message;
      }

      // With an exception attached, the text spans several lines: {3} is the exception's ToString,
      // and its StackTrace follows a CRLF.
      return string.Format(CultureInfo.InvariantCulture, "{0} Exception {1} occurred in {2}. Message: {3}\r\n{4}",
        message,
        exception.GetType(), module, exception, exception.StackTrace);
    }

    /// <summary>
    /// Registers Windows Event Log writer to given event source name.
    /// </summary>
    /// <param name="eventSourceName">Windows Event source name.</param>
    /// <returns>LogWriterProcedure to be used for unregistering the log writer.</returns>
    public static LogWriterProcedure RegisterEventLogWriter(string eventSourceName) {
      LogWriterProcedure eventLogWriter =
        (timeStamp, module, message, errorCode, eventId, exception) => {
          EventLogEntryType logEntryType;

          // FatalError maps to Error, and Notification, Debug and unknown codes all map to
          // Information. Only Success becomes SuccessAudit.
          switch (errorCode) {
            case ErrorCode.Error:
              logEntryType = EventLogEntryType.Error;
              break;
            case ErrorCode.FatalError:
              logEntryType = EventLogEntryType.Error;
              break;
            case ErrorCode.Information:
              logEntryType = EventLogEntryType.Information;
              break;
            case ErrorCode.Notification:
              logEntryType = EventLogEntryType.Information;
              break;
            case ErrorCode.Success:
              logEntryType = EventLogEntryType.SuccessAudit;
              break;
            case ErrorCode.Warning:
              logEntryType = EventLogEntryType.Warning;
              break;
            case ErrorCode.Debug:
              logEntryType = EventLogEntryType.Information;
              break;
            default:
              logEntryType = EventLogEntryType.Information;
              break;
          }

          // The event log text is the full verbose line, including timestamp, process and thread
          // IDs and the event ID.
          message = FieldsToLine(timeStamp, module, message, errorCode, eventId, exception);
          // EventLog.WriteEntry accepts event IDs only from 0 to 65535 and throws otherwise. It
          // also needs the source to exist or to be creatable.
          EventLog.WriteEntry(eventSourceName, message, logEntryType, eventId);
        };

      RegisterLogWriter(eventLogWriter);
      return eventLogWriter;
    }

    /// <summary>
    /// Removes entries whose names appear in the list below; values are never inspected.
    /// </summary>
    private static Dictionary<string, string> RemoveRestrictedConfigurations(IDictionary<string, string> configurations) {
      // Configurations that should not show up in logs
      var excludedConfigurations = new HashSet<string> {
        "Address",
        "City",
        "DefaultSandboxDatabaseConnectionString",
        "Email",
        "EMSAddress",
        "FirstName",
        "JobTitle",
        "LastName",
        "LDAPConnectionString",
        "LDAPServerPassword",
        "Organization",
        "Password",
        "PhoneNumber",
        "PostalCode",
        "ProductActivationCode",
        "Region",
        "SandboxDatabaseConnectionString",
        "SAP_AppServerHost",
        "SAP_User",
        "SAP_Password",
        "SAP_SAPRouter",
        "ServiceUrl",
        "SqlDatabaseConnectionString"
      };

      // Keys are matched exactly and case-sensitively, so a key that differs from the list only in
      // case is still logged.
      return configurations
        .Where(item => !excludedConfigurations.Contains(item.Key))
        .ToDictionary(key => key.Key, val => val.Value);
    }
    /// <summary>
    /// Writes the HostConfig configuration to the logfile.
    /// </summary>
    public static void WriteConfigurationToLog(string context, IDictionary<string, string> configuration) {
      // Logged as Debug under a fixed module name, so the trace and file writers drop it while
      // EnableDebugLog is off. An event log writer still records it as Information.
      Instance.CallLogWriter(DateTime.Now, "Log.WriteConfigurationToLog", context + ": " + RemoveRestrictedConfigurations(configuration).ToStringWithEncodedContent(), ErrorCode.Debug);
    }

    /// <summary>
    /// Writes the Utils configuration to the logfile.
    /// </summary>
    public static void WriteUtilsConfigurationToLog() {
      WriteConfigurationToLog(

        Properties.Settings.Default.Properties,
        Assembly.GetExecutingAssembly().FullName);
    }

    /// <summary>
    /// Writes the Utils default configuration to the logfile.
    /// </summary>
    public static void WriteConfigurationToLog(SettingsPropertyCollection settings, string context) {
      // Logs each setting's default value, not the value currently in effect. A null default
      // becomes an empty string.
      var configuration = settings.Cast<SettingsProperty>()
        .ToDictionary(key => key.Name, val => Convert.ToString(val.DefaultValue, CultureInfo.InvariantCulture));
      WriteConfigurationToLog(context + " configuration", configuration);
    }

    /// <summary>
    /// The nested class delays creating the instance until Instance is first read, and the runtime
    /// runs that initializer only once, even under concurrent access.
    /// </summary>
    private static Log Instance => ThreadSafeSingleton.SafeInstance;

    /// <summary>
    /// Thread-safe singleton instance for log singleton class.
    /// </summary>
    private class ThreadSafeSingleton {
      /// <summary>
      /// Singleton instance for log singleton class.
      /// </summary>
      [SuppressMessage("Microsoft.Usage", "CA1811:AvoidUncalledPrivateCode")]
      internal static readonly Log SafeInstance = new Log();
    }
  }
}
