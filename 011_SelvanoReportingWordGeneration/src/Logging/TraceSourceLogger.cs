/*
 * Adapts Ninject's logging base to System.Diagnostics tracing. Each instance owns a TraceSource
 * named after the logged type, fed by an optional shared listener, while one static switch sets
 * the level for all instances. Each level method first checks its Is...Enabled property, so
 * nothing is formatted when that level is off. LogEvent then builds a timestamped, tab-separated
 * line, adding the exception's message and stack trace. The overloads without an exception pass
 * null to the exception overloads.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Ninject.Core.Logging;

namespace Selvano.Reporting.Word.Generation.Logging
{
    public class TraceSourceLogger : LoggerBase
    {
        /// <summary>
        /// Static, so every TraceSourceLogger shares this one switch and changing its level affects
        /// all of them at once.
        /// </summary>
        private static readonly SourceSwitch loggingLevelSwitch = new SourceSwitch("LoggingLevel");

        private readonly TraceSource logger;

        public TraceSourceLogger(TraceListener defaultListener, Type type)
            : base(type)
        {
            // One source per logged type, named by the type's full name, e.g.
            // "Namespace.ClassName".
            logger = new TraceSource(type.FullName);

            // With a null listener the source keeps only the listeners it was constructed with.
            if (defaultListener != null)
            {
                logger.Listeners.Add(defaultListener);
            }

            // Replaces whatever switch the source got when it was constructed, so only the shared
            // level decides what is traced.
            logger.Switch = loggingLevelSwitch;
        }

        public override bool IsDebugEnabled
        {
            get
            {
                // Debug maps to Verbose, the lowest trace level.
                return logger.Switch.ShouldTrace(TraceEventType.Verbose);
            }
        }

        public override bool IsErrorEnabled
        {
            get
            {
                return logger.Switch.ShouldTrace(TraceEventType.Error);
            }
        }

        public override bool IsFatalEnabled
        {
            get
            {
                // Fatal maps to Critical, the highest trace level.
                return logger.Switch.ShouldTrace(TraceEventType.Critical);
            }
        }

        public override bool IsInfoEnabled
        {
            get
            {
                return logger.Switch.ShouldTrace(TraceEventType.Information);
            }
        }

        public override bool IsWarnEnabled
        {
            get
            {
                return logger.Switch.ShouldTrace(TraceEventType.Warning);
            }
        }

        public override void Debug(Exception exception, string format, params object[] args)
        {
            if (IsDebugEnabled)
            {
                LogEvent(TraceEventType.Verbose, exception, format, args);
            }
        }

        public override void Debug(string format, params object[] args)
        {
            Debug(null, format, args);
        }

        public override void Error(Exception exception, string format, params object[] args)
        {
            if (IsErrorEnabled)
            {
                LogEvent(TraceEventType.Error, exception, format, args);
            }
        }

        public override void Error(string format, params object[] args)
        {
            Error(null, format, args);
        }

        public override void Fatal(Exception exception, string format, params object[] args)
        {
            if (IsFatalEnabled)
            {
                LogEvent(TraceEventType.Critical, exception, format, args);
            }
        }

        public override void Fatal(string format, params object[] args)
        {
            Fatal(null, format, args);
        }

        public override void Info(Exception exception, string format, params object[] args)
        {
            if (IsInfoEnabled)
            {
                LogEvent(TraceEventType.Information, exception, format, args);
            }
        }

        public override void Info(string format, params object[] args)
        {
            Info(null, format, args);
        }

        public override void Warn(Exception exception, string format, params object[] args)
        {
            if (IsWarnEnabled)
            {
                LogEvent(TraceEventType.Warning, exception, format, args);
            }
        }

        public override void Warn(string format, params object[] args)
        {
            Warn(null, format, args);
        }

        private void LogEvent(TraceEventType eventType, Exception exception, string format, object[] args)
        {
            StringBuilder message = new StringBuilder();

            // The timestamp uses the invariant culture with four fractional-second digits,
            // followed by a tab and the formatted text. For example, format "Loaded {0}" with args
            // {3} gives "<timestamp>\tLoaded 3". A placeholder with no matching argument makes
            // AppendFormat throw FormatException.
            message.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff", CultureInfo.InvariantCulture)).Append("\t").AppendFormat(CultureInfo.InvariantCulture, format, args);

            if (exception != null)
            {
                // Only the outer exception's message and stack trace are written, each on its own
                // line; inner exceptions are not included.
                message.AppendLine().AppendLine(exception.Message).Append(exception.StackTrace);
            }

            // The event id is always 0.
            logger.TraceEvent(eventType, 0, message.ToString());
        }
    }
}
