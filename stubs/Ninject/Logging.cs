// Stand-in for Ninject 1.x logging: ILogger, the logger bases and the factory the kernel injects loggers from.
using System;
using System.Collections.Generic;

namespace Ninject.Core.Logging
{
    /// <summary>
    /// A logger for one type.
    /// </summary>
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Debug(Exception exception, string format, params object[] args);
        void Info(string format, params object[] args);
        void Info(Exception exception, string format, params object[] args);
        void Warn(string format, params object[] args);
        void Warn(Exception exception, string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
    }

    /// <summary>
    /// Hands out the logger of a type; the kernel injects it where ILogger is asked for.
    /// </summary>
    public interface ILoggerFactory
    {
        ILogger GetLogger(Type type);
    }

    /// <summary>
    /// Base of loggers.
    /// </summary>
    public abstract class LoggerBase : ILogger
    {
        protected LoggerBase(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }

        public abstract bool IsDebugEnabled { get; }
        public abstract bool IsInfoEnabled { get; }
        public abstract bool IsWarnEnabled { get; }
        public abstract bool IsErrorEnabled { get; }
        public abstract bool IsFatalEnabled { get; }

        public abstract void Debug(string format, params object[] args);
        public abstract void Debug(Exception exception, string format, params object[] args);
        public abstract void Info(string format, params object[] args);
        public abstract void Info(Exception exception, string format, params object[] args);
        public abstract void Warn(string format, params object[] args);
        public abstract void Warn(Exception exception, string format, params object[] args);
        public abstract void Error(string format, params object[] args);
        public abstract void Error(Exception exception, string format, params object[] args);
        public abstract void Fatal(string format, params object[] args);
        public abstract void Fatal(Exception exception, string format, params object[] args);
    }

    /// <summary>
    /// Base of logger factories: one logger per type, created once.
    /// </summary>
    public abstract class LoggerFactoryBase : ILoggerFactory
    {
        private readonly Dictionary<Type, ILogger> loggers = new Dictionary<Type, ILogger>();

        public ILogger GetLogger(Type type)
        {
            lock (loggers)
            {
                ILogger logger;
                if (!loggers.TryGetValue(type, out logger))
                    loggers[type] = logger = CreateLogger(type);
                return logger;
            }
        }

        protected abstract ILogger CreateLogger(Type type);
    }

    /// <summary>
    /// The factory a kernel starts with: loggers that write nothing.
    /// </summary>
    public class NullLoggerFactory : LoggerFactoryBase
    {
        protected override ILogger CreateLogger(Type type)
        {
            return new NullLogger(type);
        }
    }

    /// <summary>
    /// A logger with every level off.
    /// </summary>
    public class NullLogger : LoggerBase
    {
        public NullLogger(Type type) : base(type)
        {
        }

        public override bool IsDebugEnabled { get { return false; } }
        public override bool IsInfoEnabled { get { return false; } }
        public override bool IsWarnEnabled { get { return false; } }
        public override bool IsErrorEnabled { get { return false; } }
        public override bool IsFatalEnabled { get { return false; } }

        public override void Debug(string format, params object[] args) { }
        public override void Debug(Exception exception, string format, params object[] args) { }
        public override void Info(string format, params object[] args) { }
        public override void Info(Exception exception, string format, params object[] args) { }
        public override void Warn(string format, params object[] args) { }
        public override void Warn(Exception exception, string format, params object[] args) { }
        public override void Error(string format, params object[] args) { }
        public override void Error(Exception exception, string format, params object[] args) { }
        public override void Fatal(string format, params object[] args) { }
        public override void Fatal(Exception exception, string format, params object[] args) { }
    }
}
