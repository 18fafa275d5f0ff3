/*
 * Samples this process's CPU, working-set memory, file/device I/O and .NET networking byte
 * counters from Windows performance counters, and keeps running I/O totals between reads. The
 * constructor reads a setting that enables the feature, opens the "Process" counters for this
 * process's instance, then opens the networking counters and records their first values as a
 * baseline. Every later counter access goes through WrapCounterUsage, which retries after
 * reinitializing and turns the whole feature off for good on persistent failure.
 * _functionalityEnabled is the shared switch that every method checks and that several failure
 * paths clear. ReadPerformanceCounters updates the totals that ReadPreviousPerformanceCounters
 * later returns unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{

    #region PaPerformanceCounter

    /// <summary>
    /// To get CPU, memory, TCP, IO counters for network and file usage.
    /// </summary>
    public class PaPerformanceCounter : IDisposable
    {
        #region Private variables

        /// <summary>
        /// Networking counters are created in UpdateCounter, the process counters in
        /// InitializePerformanceCounters; any of them stays null when its setup fails.
        /// </summary>
        private PerformanceCounter _bytesSentCounter;
        private PerformanceCounter _bytesReceivedCounter;
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _workingSetMemoryCounter;
        private PerformanceCounter _ioReadCounter;
        private PerformanceCounter _ioWriteCounter;

        /// <summary>
        /// Last sent/received values with the baseline removed, kept for
        /// ReadPreviousPerformanceCounters.
        /// </summary>
        private float _bytesSentCounterCurrentValue;
        private float _bytesReceivedCounterCurrentValue;

        /// <summary>
        /// Baseline taken when the networking counters are created, subtracted from later readings
        /// so results count traffic since that point.
        /// </summary>
        private float _bytesSentCounterInitValue = 0;
        private float _bytesReceivedCounterInitValue = 0;

        /// <summary>
        /// Running I/O byte totals built up by ReadPerformanceCounters from per-second rates times
        /// elapsed time.
        /// </summary>
        private double _bytesIoWriteCounterValue = 0;
        private double _bytesIoReadCounterValue = 0;
        /// <summary>
        /// Time of the last I/O sample; ReadPerformanceCounters uses the gap since then to turn a
        /// rate into a byte amount.
        /// </summary>
        private DateTime _lastTimeReadIoCounters;

        /// <summary>
        /// Starts from configuration and can only be switched off later, never back on, by the
        /// failure paths below.
        /// </summary>
        private bool _functionalityEnabled;

        private const string ProcessPerformaceCategory = "Process";
        private const string ProcessIdCounter = "ID Process";
        private const string CpuCounter = "% Processor Time";
        private const string WorkingSetMemoryCounter = "Working Set";
        private const string IoReadCounter = "IO Read Bytes/sec";
        private const string IoWriteCounter = "IO Write Bytes/sec";
        /// <summary>
        /// Its instances are looked up by a "_p&lt;pid&gt;_" fragment in UpdateCounter rather than
        /// by the process name.
        /// </summary>
        private const string NetworkPerformaceCategory = ".NET CLR Networking 4.0.0.0";
        private const string BytesSentCounter = "Bytes Sent";
        private const string BytesReceivedCounter = "Bytes Received";

        #endregion

        #region Public constructors

        /// <summary>
        /// To get CPU, memory, TCP, IO counters for network and file usage.
        /// </summary>
        public PaPerformanceCounter() 
        {
            // The setting is read before initialization because both setup methods return at once
            // when it is false.
            _functionalityEnabled = Properties.Settings.Default.EnableProcessPerformanceCounter;
            _bytesIoReadCounterValue = 0;
            _bytesIoWriteCounterValue = 0;

            // Process counters must exist first; UpdateCounter then adds the networking counters
            // and their baselines.
            InitializePerformanceCounters();
            UpdateCounter();
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~PaPerformanceCounter()
        {
            // Called with false, so the finalizer path releases nothing; counters are only
            // disposed through Dispose().
            Dispose(false);
        }

        /// <summary>
        /// Close.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private methods

        private void InitializePerformanceCounters()
        {
            // Also reached from WrapCounterUsage on retry, so a feature disabled in the meantime
            // is not reopened.
            if (!_functionalityEnabled) return;

            Log.WriteLogEntry("Initialize Performance Counters started.");

            // The counter instance name is not simply the process name when several processes
            // share it, so it is resolved through the process ID.
            string instanceName = GetProcessInstanceName(Process.GetCurrentProcess().Id);

            // GetProcessInstanceName may clear _functionalityEnabled, so the flag is checked again
            // here; an empty name means no instance was found and the counters stay as they were.
            if (_functionalityEnabled && !string.IsNullOrWhiteSpace(instanceName))
            {
                try
                {
                    // The final true opens each counter read-only.
                    _cpuCounter = new PerformanceCounter(ProcessPerformaceCategory, CpuCounter, instanceName, true);
                    _workingSetMemoryCounter = new PerformanceCounter(ProcessPerformaceCategory, WorkingSetMemoryCounter, instanceName, true);

                    _ioReadCounter = new PerformanceCounter(ProcessPerformaceCategory, IoReadCounter, instanceName, true);
                    _ioWriteCounter = new PerformanceCounter(ProcessPerformaceCategory, IoWriteCounter, instanceName, true);
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntryForException(ex, ErrorCode.PerformanceCounterFailed);
                }
            }

            // Reset even when no counters were created, so the first I/O read measures elapsed
            // time from initialization.
            _lastTimeReadIoCounters = DateTime.Now;

            Log.WriteLogEntry("Initialize Performance Counters completed.");
        }

        /// <summary>
        /// Implementation of IDisposable release objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path reaches this block; each counter is nulled after
            // disposal so a second call does nothing.
            if (disposing)
            {
                // Release managed resources
                if (_cpuCounter != null)
                {
                    _cpuCounter.Dispose();
                    _cpuCounter = null;
                }
                
                if (_ioReadCounter != null)
                {
                    _ioReadCounter.Dispose();
                    _ioReadCounter = null;
                }

                if (_ioWriteCounter != null)
                {
                    _ioWriteCounter.Dispose();
                    _ioWriteCounter = null;
                }

                if (_bytesSentCounter != null)
                {
                    _bytesSentCounter.Dispose();
                    _bytesSentCounter = null;
                }

                if (_bytesReceivedCounter != null)
                {
                    _bytesReceivedCounter.Dispose();
                    _bytesReceivedCounter = null;
                }
                
                if (_workingSetMemoryCounter != null)
                {
                    _workingSetMemoryCounter.Dispose();
                    _workingSetMemoryCounter = null;
                }
            }
        }

        /// <summary>
        /// Returns true if performance counters are available.
        /// </summary>
        public bool Enabled()
        {
            return _functionalityEnabled;
        }

        /// <summary>
        /// Returns the "Process" category instance whose "ID Process" counter equals pid, or an
        /// empty string when none matches or any step fails.
        /// </summary>
        private string GetProcessInstanceName(int pid)
        {
            try
            {
                // Try to find current 'pid' process instance name in "Process" category
                string processName = Path.GetFileNameWithoutExtension(Process.GetProcessById(pid).ProcessName);
                
                if (!PerformanceCounterCategory.Exists(ProcessPerformaceCategory))
                {
                    // A missing category turns the feature off for the lifetime of this object.
                    Log.WriteLogEntry("Performance category 'Process' not found", ErrorCode.PerformanceCounterFailed);
                    _functionalityEnabled = false;
                    return "";
                }

                var cat = new PerformanceCounterCategory(ProcessPerformaceCategory);
                 
                // Iterate all instances with processName
                foreach (string inst in cat.GetInstanceNames().Where(inst => inst.StartsWith(processName)).ToArray())
                {
                    // An instance can vanish between listing and reading, which raises
                    // InvalidOperationException; that candidate is skipped and the search
                    // continues.
                    try
                    {
                        // Exists?
                        if (!cat.InstanceExists(inst)) continue;
                        using (var performanceCounter = new PerformanceCounter(ProcessPerformaceCategory, ProcessIdCounter, inst, true))
                        {
                            // Check process ID
                            if ((int)performanceCounter.RawValue == pid)
                                return inst;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Ignore
                    }
                }

                // Thrown only to reach the catch below, so the caller always receives an empty
                // string rather than an exception.
                throw new Exception("Could not find performance counter instance name for current process.");
            }
            catch (Exception ex)
            {
                Log.WriteLogEntryForException(ex, ErrorCode.PerformanceCounterFailed);
                return "";
            }
        }

        /// <summary>
        /// Runs action up to four times, as i counts 3 down to 0. An InvalidOperationException is
        /// logged and the process counters are reinitialized before the next try; on the last try
        /// it disables the feature. Any other exception disables the feature at once. Success ends
        /// the loop.
        /// </summary>
        private void WrapCounterUsage(Action action)
        {
            for (int i = 3; i >= 0; i--)
            {
                // Checked on every pass because a previous attempt or
                // InitializePerformanceCounters may have disabled the feature.
                if (!_functionalityEnabled) return;

                try
                {
                    action();
                    break;
                }
                catch (InvalidOperationException e)
                {
                    Log.WriteLogEntryForException(e, ErrorCode.PerformanceCounterFailed);

                    if (i <= 0)
                    {
                        // Stop initializing to catch exceptions
                        _functionalityEnabled = false;
                        break;
                    }

                    InitializePerformanceCounters();
                }
                catch (Exception e)
                {
                    Log.WriteLogEntryForException(e, ErrorCode.PerformanceCounterFailed);

                    _functionalityEnabled = false;
                    break;
                }
            }//for
        }

        /// <summary>
        /// Opens the sent/received counters for this process and stores their current values as
        /// baselines; on a missing category or instance it clears them to null and zero without
        /// disabling the feature.
        /// </summary>
        private void UpdateCounter()
        {
            if (!_functionalityEnabled) return;

            Log.WriteLogEntry("Update Performance Counters started.");

            bool networkCategoryExists = false;
            try
            {
                // Exists can throw, for example when the counter registry cannot be read; that is
                // treated like a missing category.
                networkCategoryExists = PerformanceCounterCategory.Exists(NetworkPerformaceCategory);
            }
            catch (Exception e)
            {
                Log.WriteLogEntryForException(e, ErrorCode.PerformanceCounterFailed);
            }

            if (!networkCategoryExists)
            {
                Log.WriteLogEntry("Performance category '" + NetworkPerformaceCategory + "' not found", ErrorCode.PerformanceCounterFailed);
                _bytesSentCounter = null;
                _bytesReceivedCounter = null;
                _bytesSentCounterInitValue = 0;
                _bytesReceivedCounterInitValue = 0;
                return;
            }

            // The returns inside this lambda leave only the lambda, so the "completed" entry below
            // is still logged.
            WrapCounterUsage(() =>
            {
                Process currentProcess = Process.GetCurrentProcess();
                // Networking instance names contain the PID wrapped as "_p<pid>_", e.g. "_p4312_";
                // the surrounding underscores keep 431 from matching 4312.
                string currentPid = "_p" + currentProcess.Id + "_";
                string instanceName;
                try
                {
                    var performanceCounterCategory = new PerformanceCounterCategory(NetworkPerformaceCategory);
                    instanceName = performanceCounterCategory.GetInstanceNames().Where(name => name.Contains(currentPid)).ToList().FirstOrDefault();
                    if (instanceName == null)
                    {
                        Log.WriteLogEntry("Process instance for Performance counter '" + NetworkPerformaceCategory + "' not found", ErrorCode.PerformanceCounterFailed);
                        _bytesSentCounter = null;
                        _bytesReceivedCounter = null;
                        _bytesSentCounterInitValue = 0;
                        _bytesReceivedCounterInitValue = 0;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntryForException(ex, ErrorCode.PerformanceCounterFailed);
                    Log.WriteLogEntry("Performance category '" + NetworkPerformaceCategory + "' not found", ErrorCode.PerformanceCounterFailed);
                    _functionalityEnabled = false;
                    return;
                }

                try
                {
                    _bytesSentCounter = new PerformanceCounter(NetworkPerformaceCategory, BytesSentCounter, instanceName, true);
                    _bytesReceivedCounter = new PerformanceCounter(NetworkPerformaceCategory, BytesReceivedCounter, instanceName, true);

                    // The first NextValue on these counters gives the current cumulative byte
                    // count, which becomes the baseline.
                    _bytesSentCounterInitValue = _bytesSentCounter.NextValue();
                    _bytesReceivedCounterInitValue = _bytesReceivedCounter.NextValue();
                }
                catch (Exception ex)
                {
                    Log.WriteLogEntryForException(ex, ErrorCode.PerformanceCounterFailed);
                    _bytesSentCounter = null;
                    _bytesReceivedCounter = null;
                    _bytesSentCounterInitValue = 0;
                    _bytesReceivedCounterInitValue = 0;
                }
            });

            Log.WriteLogEntry("Update Performance Counters completed.");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// IO read/writes/seconds values are read from physical and network devices as well as console, streams and other I/O operations of the process.
        /// Use performanceCounter.NextValue() to update to see latest values to param.
        /// Note that variables bytesReceivedOut and bytesSentOut will not be reset after call. It will return total bytes sent/received from the application.
        /// </summary>
        /// <param name="bytesReceivedOut"></param>
        /// <param name="bytesSentOut"></param>
        /// <param name="ioReadOut"></param>
        /// <param name="ioWriteOut"></param>
        /// <param name="messageOut"></param>
        public bool ReadPerformanceCounters(out float bytesReceivedOut, out float bytesSentOut, out double ioReadOut, out double ioWriteOut, out string messageOut)
        {
            float bytesReceived = 0, bytesSent = 0;
            double ioRead = 0, ioWrite = 0;
            string message = "";

            // All four counters are needed; if any is missing, zeros are returned with a message
            // and false, and nothing is sampled.
            if (_ioWriteCounter == null || _ioReadCounter == null || _bytesSentCounter == null || _bytesReceivedCounter == null)
            {
                bytesReceivedOut = 0;
                bytesSentOut = 0;
                ioReadOut = 0;
                ioWriteOut = 0;
                messageOut = "IO Read/Write values not available";
                return false;
            }

            // If the action fails and disables the feature, the locals keep 0 and the method still
            // returns true with zero values.
            WrapCounterUsage(() =>
            {
                double ioWriteBytesElapsed, ioReadBytesElapsed;
                TimeSpan elapsedTime = DateTime.Now - _lastTimeReadIoCounters;
                double elapsedTimeSeconds = elapsedTime.TotalSeconds;

                // Over 0.1 to log only if second has passed and not also milliseconds
                if (elapsedTimeSeconds > 0.1)
                {
                    ioWriteBytesElapsed = _ioWriteCounter.NextValue() * elapsedTimeSeconds;
                    ioReadBytesElapsed = _ioReadCounter.NextValue() * elapsedTimeSeconds;
                }
                else
                {
                    ioWriteBytesElapsed = _ioWriteCounter.NextValue();
                    ioReadBytesElapsed = _ioReadCounter.NextValue();
                }

                _bytesIoWriteCounterValue += ioWriteBytesElapsed;
                ioWrite = _bytesIoWriteCounterValue;

                _bytesIoReadCounterValue += ioReadBytesElapsed;
                ioRead = _bytesIoReadCounterValue;

                // Stamped after sampling so the next call measures only the time since this read.
                _lastTimeReadIoCounters = DateTime.Now;

                // Gives the networking counters one more chance to be created before the
                // sent/received values are read.
                if (_bytesSentCounter == null)
                {
                    UpdateCounter();
                }

                // Still missing after the retry: sent/received are reported as zero, while the I/O
                // totals above are kept.
                if (_bytesSentCounter == null)
                {
                    _bytesSentCounter = null;
                    _bytesReceivedCounter = null;
                    _bytesSentCounterCurrentValue = 0;
                    _bytesReceivedCounterCurrentValue = 0;
                    bytesSent = 0;
                    bytesReceived = 0;
                    return;
                }

                // Removes initial traffic from result
                _bytesSentCounterCurrentValue = bytesSent = _bytesSentCounter.NextValue() - _bytesSentCounterInitValue;
                _bytesReceivedCounterCurrentValue = bytesReceived = _bytesReceivedCounter.NextValue() - _bytesReceivedCounterInitValue;
            });

            bytesReceivedOut = bytesReceived;
            bytesSentOut = bytesSent;
            ioReadOut = ioRead;
            ioWriteOut = ioWrite;
            messageOut = message;
            return true;
        }

        /// <summary>
        /// CPU percents and working set memory size are read from the process.
        /// Use performanceCounter.NextValue() to update to see latest values.
        /// </summary>
        /// <param name="cpuOut"></param>
        /// <param name="memoryOut"></param>
        public void ReadCpuPerformanceCounters(out float? cpuOut, out float? memoryOut)
        {
            float? cpu = 0;
            float? memory = 0;

            // Without the counters or with the feature disabled, the outputs stay at 0; a null
            // from ?. is passed on as null.
            WrapCounterUsage(() =>
            {
                cpu = _cpuCounter?.NextValue();
                memory = _workingSetMemoryCounter?.NextValue();
            });

            cpuOut = cpu;
            memoryOut = memory;
        }

        /// <summary>
        /// Read previous performance counters value memorized from previous log.
        /// Memorized only if certain period has elapsed.
        /// </summary>
        /// <param name="bytesReceived"></param>
        /// <param name="bytesSent"></param>
        /// <param name="ioRead"></param>
        /// <param name="ioWrite"></param>
        public void ReadPreviousPerformanceCounters(out float bytesReceived, out float bytesSent, out double ioRead, out double ioWrite)
        {
            // Returns the values stored by the last ReadPerformanceCounters without touching any
            // counter, so two calls in a row give the same numbers.
            ioWrite = _bytesIoWriteCounterValue;
            ioRead = _bytesIoReadCounterValue;
            
            bytesSent = _bytesSentCounterCurrentValue;
            bytesReceived = _bytesReceivedCounterCurrentValue;
        }

        #endregion
    }

    #endregion
}
