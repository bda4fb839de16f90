using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Jalvara.Runtime;

namespace Jalvara
{
    internal class Log4NetLogger : ILogger
    {
        private string name;

        public Log4NetLogger(string name)
        {
            this.name = name;
        }

        public IDisposable BeginScope<TState>(TState state) => Disposable.NoOp;

        public bool IsEnabled(LogLevel logLevel) => false;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
        }
    }


    internal class Log4NetProvider : ILoggerProvider
    {
        /// <summary>
        /// One logger per category name. GetOrAdd may run the factory twice under a race but always
        /// returns a single stored instance.
        /// </summary>
        private ConcurrentDictionary<string, Log4NetLogger> loggers = new();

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
