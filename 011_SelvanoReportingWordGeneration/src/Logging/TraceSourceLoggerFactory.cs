/*
 * Gives Ninject one TraceSourceLogger per requested type, all writing to the single listener
 * passed to the internal constructor.
 */
using System;
using System.Diagnostics;
using Ninject.Core.Logging;

namespace Selvano.Reporting.Word.Generation.Logging
{
    public class TraceSourceLoggerFactory : LoggerFactoryBase
    {
        private readonly TraceListener defaultListener = null;

        internal TraceSourceLoggerFactory(TraceListener listener)
        {
            defaultListener = listener;
        }

        protected override ILogger CreateLogger(Type type)
        {
            return new TraceSourceLogger(this.defaultListener, type);
        }
    }
}
