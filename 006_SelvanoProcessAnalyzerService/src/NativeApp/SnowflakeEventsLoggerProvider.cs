/*
 * Sends log messages of level Warning and above to a Snowflake stored procedure, but only when the
 * process runs in a Snowpark container. The provider caches one logger per category and passes
 * each one the shared API client and an optional JSON console formatter. Each write blocks until
 * the query finishes. The message is JSON when the formatter exists, or otherwise plain text with
 * the category and thread id. Static counters shared by all loggers track writes in progress and
 * consecutive failures, and a long enough failure streak stops all further writes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Selvano.ProcessAnalyzer.Common.NativeApp;
using Selvano.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Selvano.ProcessAnalyzer.Service.NativeApp
{
    public class SnowflakeEventsLoggerProvider : ILoggerProvider
    {
        private readonly SnowflakeApi snowflakeApi;
        private readonly ConsoleFormatter jsonFormatter;
        private readonly ConcurrentDictionary<string, SnowflakeEventsLogger> loggers = new ConcurrentDictionary<string, SnowflakeEventsLogger>();

        public SnowflakeEventsLoggerProvider(SnowflakeApi snowflakeApi, IEnumerable<ConsoleFormatter> formatters)
        {
            this.snowflakeApi = snowflakeApi;
            // Picks the formatter registered as "json". If there is none, or the sequence is null,
            // this stays null and loggers fall back to plain text.
            this.jsonFormatter = formatters?.FirstOrDefault(x => x.Name == "json");
        }

        public void Dispose()
        {
        }

        public ILogger CreateLogger(string categoryName)
        {
            // Trying the lookup first avoids building a new logger on repeat calls. On a race,
            // GetOrAdd keeps one instance and returns it to every caller.
            return loggers.TryGetValue(categoryName, out SnowflakeEventsLogger logger)
                ? logger
                : loggers.GetOrAdd(categoryName, new SnowflakeEventsLogger(categoryName, snowflakeApi, jsonFormatter));
        }

        private class SnowflakeEventsLogger : ILogger
        {
            private const int MAX_LOG_COUNT = 10;
            private const int MAX_ERROR_COUNT = 10;

            /// <summary>
            /// These are static, so the counts are shared across the loggers of every category.
            /// </summary>
            private static int logCount;
            private static int errorCount;

            private readonly string name;
            private readonly SnowflakeApi snowflakeApi;
            private readonly ConsoleFormatter jsonFormatter;
            private readonly bool isEnabled = Constants.RunningInSnowparkContainer;

            internal SnowflakeEventsLogger(string name, SnowflakeApi snowflakeApi, ConsoleFormatter jsonFormatter)
            {
                this.name = name;
                this.snowflakeApi = snowflakeApi;
                this.jsonFormatter = jsonFormatter;
            }

            /// <summary>
            /// Maps to the level names passed to the procedure; None or any other value becomes
            /// "OFF".
            /// </summary>
            private static string GetSnowflakeLogLevel(LogLevel level) => level switch
            {
                LogLevel.Trace => "TRACE",
                LogLevel.Debug => "DEBUG",
                LogLevel.Information => "INFO",
                LogLevel.Warning => "WARN",
                LogLevel.Error => "ERROR",
                LogLevel.Critical => "FATAL",
                _ => "OFF"
            };

            public void Log<TState>(
                LogLevel logLevel,
                EventId eventId,
                TState state,
                Exception exception,
                Func<TState, Exception, string> formatter)
            {
                // Success resets errorCount, and only a write attempt can do that. So after eleven
                // failures in a row, this check makes every later call return without trying.
                if (!IsEnabled(logLevel) ||
                    Volatile.Read(ref errorCount) > MAX_ERROR_COUNT)
                    return;

                // Counts writes in progress across all loggers. Each increment is undone, either
                // by the branch's decrement or by the finally block.
                if (Interlocked.Increment(ref logCount) > MAX_LOG_COUNT && logLevel < LogLevel.Warning)
                {
                    Interlocked.Decrement(ref logCount);
                    return;
                }

                try
                {
                    var message = jsonFormatter == null
                        ? $"{name} {Thread.CurrentThread.ManagedThreadId} {formatter(state, exception)}"
                        : ToJson();

                    // GetAwaiter().GetResult() blocks the logging thread until the procedure
                    // returns, and any failure lands in the catch below.
                    snowflakeApi.ExecuteNonQuery(
                        "call metadata.log(?, ?)",
                        new SnowflakeApi.QueryParameter("1", "TEXT", GetSnowflakeLogLevel(logLevel)),
                        new SnowflakeApi.QueryParameter("2", "TEXT", message)).GetAwaiter().GetResult();

                    // A successful write ends the failure streak.
                    Interlocked.Exchange(ref errorCount, 0);
                }
                catch (Exception e)
                {
                    // Only the first failure of a streak is printed to stderr, so a broken
                    // connection is reported once.
                    if (Volatile.Read(ref errorCount) == 0)
                        Console.Error.WriteLine($"Can not write logs into snowflake events table. {e}");

                    Interlocked.Increment(ref errorCount);
                }
                finally
                {
                    Interlocked.Decrement(ref logCount);
                }

                string ToJson()
                {
                    using var writer = new StringWriter();
                    // A null scope provider means no scope data goes into the JSON, which is
                    // written into the StringWriter.
                    jsonFormatter.Write(new LogEntry<TState>(logLevel, name, eventId, state, exception, formatter), null, writer);
                    return writer.ToString();
                }
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Levels below Warning are never enabled, and nothing is enabled outside a
                // Snowpark container.
                return isEnabled && logLevel >= LogLevel.Warning;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                // Scopes are not recorded; every call gets the same no-op instance.
                return NullScope.Instance;
            }
        }

        private sealed class NullScope : IDisposable
        {
            public static NullScope Instance { get; } = new NullScope();
            private NullScope()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
