// Stand-in for the Axis.Core.Logging assembly: a logger that writes to System.Diagnostics.Trace.
using System;
using System.Globalization;
using System.Threading;
using Axis.Core.Logging.Private;

namespace Axis.Core.Logging
{
    public interface ILog
    {
        void Trace(string format, params object[] args);
        void Trace(object message);
        void Debug(string format, params object[] args);
        void Debug(object message);
        void Info(string format, params object[] args);
        void Info(object message);
        void Warn(string format, params object[] args);
        void Warn(object message);
        void Error(string format, params object[] args);
        void Error(object message);
    }

    /// <summary>
    /// Static logging and the factory of instance loggers.
    /// </summary>
    public static class Log
    {
        private static readonly ILog Shared = new TraceLog();

        public static ILog Create() => new TraceLog();

        public static void Trace(string format, params object[] args) => Shared.Trace(format, args);
        public static void Trace(object message) => Shared.Trace(message);
        public static void Debug(string format, params object[] args) => Shared.Debug(format, args);
        public static void Debug(object message) => Shared.Debug(message);
        public static void Info(string format, params object[] args) => Shared.Info(format, args);
        public static void Info(object message) => Shared.Info(message);
        public static void Warn(string format, params object[] args) => Shared.Warn(format, args);
        public static void Warn(object message) => Shared.Warn(message);
        public static void Error(string format, params object[] args) => Shared.Error(format, args);
        public static void Error(object message) => Shared.Error(message);
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// False for exceptions that a process cannot recover from.
        /// </summary>
        public static bool IsNotFatal(this Exception exception)
        {
            return !(exception is OutOfMemoryException
                     || exception is StackOverflowException
                     || exception is ThreadAbortException
                     || exception is AccessViolationException);
        }
    }
}

namespace Axis.Core.Logging.Private
{
    /// <summary>
    /// The logging back end: one line per message on System.Diagnostics.Trace.
    /// </summary>
    internal class TraceLog : ILog
    {
        public void Trace(string format, params object[] args) => Write("TRACE", format, args);
        public void Trace(object message) => Write("TRACE", message);
        public void Debug(string format, params object[] args) => Write("DEBUG", format, args);
        public void Debug(object message) => Write("DEBUG", message);
        public void Info(string format, params object[] args) => Write("INFO", format, args);
        public void Info(object message) => Write("INFO", message);
        public void Warn(string format, params object[] args) => Write("WARN", format, args);
        public void Warn(object message) => Write("WARN", message);
        public void Error(string format, params object[] args) => Write("ERROR", format, args);
        public void Error(object message) => Write("ERROR", message);

        private static void Write(string level, string format, object[] args)
        {
            var text = args == null || args.Length == 0
                ? format
                : string.Format(CultureInfo.InvariantCulture, format, args);
            Write(level, (object)text);
        }

        private static void Write(string level, object message)
        {
            System.Diagnostics.Trace.WriteLine($"{DateTime.UtcNow:O} {level} {message}");
        }
    }
}
