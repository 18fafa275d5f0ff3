/*
 * Formats each log entry as one line of JSON for the console provider. It writes timestamp,
 * OpenTelemetry-style severity text, message body, the category under scope, and thread id,
 * exception text and structured state values under attributes. The JSON goes from a Utf8JsonWriter
 * into PooledByteBufferWriter, a growable buffer over arrays rented from the shared pool, then is
 * decoded and written to the text writer. Formatter options come from an options monitor and are
 * replaced on change; Dispose ends that subscription.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Selvano.ProcessAnalyzer.Service.NativeApp
{
    // Formatter compatible with Snowflake in Native App
    internal sealed class SnowflakeJsonConsoleFormatter : ConsoleFormatter, IDisposable
    {
        /// <summary>
        /// Subscription handle from OnChange, disposed in Dispose to stop receiving option updates.
        /// </summary>
        private readonly IDisposable? _optionsReloadToken;

        /// <summary>
        /// Write reads JsonWriterOptions from this on every entry, so reloaded settings apply from
        /// the next entry.
        /// </summary>
        internal JsonConsoleFormatterOptions FormatterOptions { get; set; }

        public SnowflakeJsonConsoleFormatter(IOptionsMonitor<JsonConsoleFormatterOptions> options)
            // We want fields to appear in Snowflake logs table event tab
            // We can achieve that by mapping our values to snowflake specific fields or by flattening the log entry
            // https://docs.snowflake.com/en/developer-guide/logging-tracing/event-table-columns
            : base("SnowflakeJson")
        {
            // Loaded before subscribing so FormatterOptions is set before any entry is written.
            ReloadLoggerOptions(options.CurrentValue);
            _optionsReloadToken = options.OnChange(ReloadLoggerOptions);
        }

        /// <summary>
        /// Starting size of the pooled buffer; larger entries make it grow.
        /// </summary>
        private const int DefaultBufferSize = 1024;

        public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
        {
            // An entry with neither a message nor an exception writes nothing; an empty message is
            // still written.
            string message = logEntry.Formatter(logEntry.State, logEntry.Exception);

            if (logEntry.Exception == null && message == null)
                return;

            // We extract most of the fields from logEntry and ignore some.
            LogLevel logLevel = logEntry.LogLevel;
            string category = logEntry.Category;
            Exception exception = logEntry.Exception;
            using PooledByteBufferWriter output = new PooledByteBufferWriter(DefaultBufferSize);
            using (Utf8JsonWriter writer = new Utf8JsonWriter(output, FormatterOptions.JsonWriterOptions))
            {
                writer.WriteStartObject();

                // Three-digit milliseconds, and the Z is literal text, matching the UTC value
                // below.
                var timestampFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

                var utcNow = DateTimeOffset.UtcNow;
                writer.WriteString("timestamp", utcNow.ToString(timestampFormat));
                writer.WriteString("severity_text", GetLogLevelString(logLevel));
                writer.WriteString("body", message); // Map to column named VALUE
                
                // Extract scope
                writer.WriteStartObject("scope");
                writer.WriteString("name", category); // Map to column named SCOPE
                writer.WriteEndObject();
                
                // Extract attributes
                writer.WriteStartObject("attributes");
                writer.WriteNumber("thread_id", Environment.CurrentManagedThreadId);

                if (exception != null)
                {
                    writer.WriteString("Exception", exception.ToString());
                }

                // Structured state, such as message template arguments, arrives as key/value pairs
                // and each pair becomes an attribute.
                if (logEntry.State is IReadOnlyCollection<KeyValuePair<string, object>> stateObject)
                {
                    foreach (var item in stateObject)
                    {
                        WriteItem(writer, item);
                    }
                }

                writer.WriteEndObject();
                
                // Finalize json structure
                writer.WriteEndObject();
                // Flushing before the writer is disposed pushes all pending bytes into output
                // before WrittenMemory is read.
                writer.Flush();
            }
            // Decodes the UTF-8 bytes for the text writer; the newline keeps one JSON object per
            // line.
            textWriter.Write(Encoding.UTF8.GetString(output.WrittenMemory.Span));
            textWriter.Write(Environment.NewLine);
        }

        public void Dispose()
        {
            _optionsReloadToken?.Dispose();
        }

        private static string GetLogLevelString(LogLevel logLevel) =>
            // We are mapping to Open Telemetry ranges so we can later filter adequately.
            // Most Open Telemetry exporters have a mapping currently but we also want to be able to filter at Snowflake level based on log level.
            // https://opentelemetry.io/docs/specs/otel/logs/data-model/#displaying-severity
            logLevel switch
            {
                LogLevel.Trace => "TRACE",
                LogLevel.Debug => "DEBUG",
                LogLevel.Information => "INFO",
                LogLevel.Warning => "WARN",
                LogLevel.Error => "ERROR",
                LogLevel.Critical => "FATAL",
                _ => "NONE"
            };

        /// <summary>
        /// Picks the JSON type from the runtime type: numbers and booleans stay unquoted, null
        /// becomes JSON null, and anything else becomes an invariant-culture string, so int 42 is
        /// written as 42 while a Guid is written as quoted text.
        /// </summary>
        private static void WriteItem(Utf8JsonWriter writer, KeyValuePair<string, object> item)
        {
            string key = item.Key;
            switch (item.Value)
            {
                case bool boolValue:
                    writer.WriteBoolean(key, boolValue);
                    break;
                case byte byteValue:
                    writer.WriteNumber(key, byteValue);
                    break;
                case sbyte sbyteValue:
                    writer.WriteNumber(key, sbyteValue);
                    break;
                case char charValue:
                    // A one-element span over the local char writes it as a one-character string
                    // without allocating.
                    writer.WriteString(key, MemoryMarshal.CreateSpan(ref charValue, 1));
                    break;
                case decimal decimalValue:
                    writer.WriteNumber(key, decimalValue);
                    break;
                case double doubleValue:
                    writer.WriteNumber(key, doubleValue);
                    break;
                case float floatValue:
                    writer.WriteNumber(key, floatValue);
                    break;
                case int intValue:
                    writer.WriteNumber(key, intValue);
                    break;
                case uint uintValue:
                    writer.WriteNumber(key, uintValue);
                    break;
                case long longValue:
                    writer.WriteNumber(key, longValue);
                    break;
                case ulong ulongValue:
                    writer.WriteNumber(key, ulongValue);
                    break;
                case short shortValue:
                    writer.WriteNumber(key, shortValue);
                    break;
                case ushort ushortValue:
                    writer.WriteNumber(key, ushortValue);
                    break;
                case null:
                    writer.WriteNull(key);
                    break;
                default:
                    writer.WriteString(key, Convert.ToString(item.Value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <summary>
        /// MemberNotNull tells the compiler FormatterOptions is set after this call, which
        /// satisfies the nullable check in the constructor.
        /// </summary>
        [MemberNotNull(nameof(FormatterOptions))]
        private void ReloadLoggerOptions(JsonConsoleFormatterOptions options) => FormatterOptions = options;


        /// <summary>
        /// IBufferWriter over pooled arrays: the JSON writer asks for space through GetSpan or
        /// GetMemory, fills it, then calls Advance.
        /// </summary>
        private sealed class PooledByteBufferWriter : IBufferWriter<byte>, IDisposable
        {
            private byte[]? _rentedBuffer;
            /// <summary>
            /// Count of bytes written so far, which is also where the next span starts.
            /// </summary>
            private int _index;

            private const int MinimumBufferSize = 256;
            private const int MaximumBufferSize = int.MaxValue;

            public PooledByteBufferWriter(int initialCapacity)
            {
                _rentedBuffer = ArrayPool<byte>.Shared.Rent(initialCapacity);
                _index = 0;
            }

            /// <summary>
            /// Covers only written bytes; it stays valid until the buffer is resized or disposed.
            /// </summary>
            public ReadOnlyMemory<byte> WrittenMemory => _rentedBuffer!.AsMemory(0, _index);

            public void Dispose()
            {
                // The null check lets Dispose run more than once.
                if (_rentedBuffer is null) return;
                // Written bytes are zeroed before the array goes back to the pool, so later
                // renters do not see log content.
                _rentedBuffer.AsSpan(0, _index).Clear();
                _index = 0;
                ArrayPool<byte>.Shared.Return(_rentedBuffer);
                _rentedBuffer = null;
            }

            public void Advance(int count)
            {
                _index += count;
            }

            public Memory<byte> GetMemory(int sizeHint = MinimumBufferSize)
            {
                CheckAndResizeBuffer(sizeHint);
                return _rentedBuffer.AsMemory(_index);
            }

            public Span<byte> GetSpan(int sizeHint = MinimumBufferSize)
            {
                CheckAndResizeBuffer(sizeHint);
                return _rentedBuffer.AsSpan(_index);
            }

            private void CheckAndResizeBuffer(int sizeHint)
            {
                // A hint of zero means any space will do, so it is treated as the minimum of 256.
                if (sizeHint == 0)
                {
                    sizeHint = MinimumBufferSize;
                }

                int currentLength = _rentedBuffer!.Length;
                int availableSpace = currentLength - _index;

                if (sizeHint > availableSpace)
                {
                    // Grows by at least the current length: with length 1024, index 900 and hint
                    // 256, only 124 bytes are free, so growBy is 1024 and newSize is 2048.
                    int growBy = Math.Max(sizeHint, currentLength);

                    int newSize = currentLength + growBy;

                    // An int overflow wraps negative, which becomes a huge uint, so the cast also
                    // catches overflow; the retry asks for exactly the hint before giving up.
                    if ((uint)newSize > MaximumBufferSize)
                    {
                        newSize = currentLength + sizeHint;
                        if ((uint)newSize > MaximumBufferSize)
                        {
                            throw new OutOfMemoryException($"Maximum buffer size {MaximumBufferSize} exceeded");
                        }
                    }

                    var oldBuffer = _rentedBuffer;

                    // The pool may hand back an array larger than newSize; written bytes are
                    // copied across, and the old array is cleared and returned.
                    _rentedBuffer = ArrayPool<byte>.Shared.Rent(newSize);

                    Span<byte> oldBufferAsSpan = oldBuffer.AsSpan(0, _index);
                    oldBufferAsSpan.CopyTo(_rentedBuffer);
                    oldBufferAsSpan.Clear();
                    ArrayPool<byte>.Shared.Return(oldBuffer);
                }
            }
        }
    }
}
