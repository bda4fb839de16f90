/*
 * Bridges Microsoft.Extensions.Logging to log4net. Log4NetProvider hands out one cached
 * Log4NetLogger per category name. Each logger forwards to the log4net logger of that name in this
 * assembly's repository, mapping the LogLevel through ToLevel and checking that level before it
 * formats anything.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Jalvara.Runtime;

namespace Jalvara
{
    internal class Log4NetLogger : ILogger
    {
        private string name;
        private readonly log4net.ILog log;

        public Log4NetLogger(string name)
        {
            this.name = name;
            // The log4net logger of the same name in this assembly's repository.
            log = log4net.LogManager.GetLogger(typeof(Log4NetLogger).Assembly, name);
        }

        /// <summary>
        /// Scopes are not supported; the returned handle does nothing when disposed.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => Disposable.NoOp;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && log.Logger.IsEnabledFor(ToLevel(logLevel));

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The formatter runs only when the level is enabled; typeof(Log4NetLogger) marks where
            // log4net stops walking the stack for caller location.
            if (IsEnabled(logLevel))
                log.Logger.Log(typeof(Log4NetLogger), ToLevel(logLevel), formatter(state, exception), exception);
        }

        /// <summary>
        /// None and any unknown value map to Off.
        /// </summary>
        private static log4net.Core.Level ToLevel(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace => log4net.Core.Level.Trace,
            LogLevel.Debug => log4net.Core.Level.Debug,
            LogLevel.Information => log4net.Core.Level.Info,
            LogLevel.Warning => log4net.Core.Level.Warn,
            LogLevel.Error => log4net.Core.Level.Error,
            LogLevel.Critical => log4net.Core.Level.Critical,
            _ => log4net.Core.Level.Off,
        };
    }


    internal class Log4NetProvider : ILoggerProvider
    {
        private ConcurrentDictionary<string, Log4NetLogger> loggers = new();

        /// <summary>
        /// A repeated category reuses its logger; in a race the factory can run twice, but only one
        /// logger is kept.
        /// </summary>
        public ILogger CreateLogger(string categoryName) 
            => loggers.GetOrAdd(categoryName, CreateLoggerImplementation);
        
        private Log4NetLogger CreateLoggerImplementation(string name)
        {

            return new(name);
        }

        public void Dispose()
        {

        }
    }
}
