/*
 * Provides the shared meter on which the instrumentation classes create their instruments.
 */
using System.Diagnostics.Metrics;

namespace Selvano.Utils.Instrumentation;

public static class Instrumentation
{
    public static readonly Meter AppMeter = new Meter("selvano.process_analyzer");
}
