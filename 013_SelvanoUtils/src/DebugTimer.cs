using System.Diagnostics;
using System.Globalization;

namespace Selvano.Utils;

/// <summary>
///     Measures the time of a block: the elapsed time is read while it runs, and a detailed timer
///     writes it to the log as Debug when disposed.
/// </summary>
public class DebugTimer : IDisposable
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public DebugTimer(string name = "", bool detailed = false, string ctxt = null, bool trace = false, string nameOfCaller = null)
    {
        Name = name;
        Detailed = detailed || trace;
        Context = ctxt ?? nameOfCaller ?? new StackFrame(1).GetMethod()?.Name;
    }

    public string Name { get; }

    public bool Detailed { get; }

    public string Context { get; }

    public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;

    public TimeSpan DurationAsTimeSpan => _stopwatch.Elapsed;

    /// <summary>
    ///     Starts the timing again from zero.
    /// </summary>
    public void Start()
    {
        _stopwatch.Restart();
    }

    /// <summary>
    ///     Elapsed nanoseconds divided by the divider: seconds by default.
    /// </summary>
    public double GetElapsedTime(long divider = 1000000000)
    {
        return _stopwatch.Elapsed.Ticks * 100d / divider;
    }

    public string GetElapsedTimeString()
    {
        return "(duration " + GetElapsedTime().ToString("0.000", CultureInfo.InvariantCulture) + " s)";
    }

    /// <summary>
    ///     Writes a checkpoint with the time elapsed so far, when logging is asked for.
    /// </summary>
    public void Check(string message, bool writeToLog = true, long? id = null)
    {
        if (writeToLog)
            Log.WriteLogEntry(Context + ": " + message + (id != null ? " (id=" + id + ")" : "") + " " +
                              GetElapsedTimeString(), ErrorCode.Debug);
    }

    public void Dispose()
    {
        _stopwatch.Stop();
        if (Detailed)
            Log.WriteLogEntry(Context + (string.IsNullOrEmpty(Name) ? "" : " " + Name) + " completed " +
                              GetElapsedTimeString(), ErrorCode.Debug);
    }
}
