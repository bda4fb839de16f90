using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Jalvara.Logging
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class LoggingExtensions
    {
        [DebuggerStepThrough]
        public static LogWrapper Wrapper(this ILog log) => new LogWrapper(log);

        [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough]
        public static void AddAppender(this ILog logger, IAppender appender)
        {
            // A null logger or appender is silently ignored.
            if (logger is null || appender is null) return;

            // Wrappers are unwrapped recursively. Otherwise logger.Logger must be a log4net
            // Logger, or the cast throws InvalidCastException.
            if (logger is LogWrapper wrapper)
            {
                AddAppender(wrapper.Logger, appender);
            }
            else ((Logger)logger.Logger).AddAppender(appender);
        }
    }
}
