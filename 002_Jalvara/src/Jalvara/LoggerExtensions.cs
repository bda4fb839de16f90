/*
 * Registers a new Log4NetProvider on the factory and returns the same factory so calls can be
 * chained.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace Jalvara
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class LoggerExtensions
    {
        public static ILoggerFactory AddLog4Net(this ILoggerFactory factory)
        {
            factory.AddProvider(new Log4NetProvider());
            return factory;
        }
    }
}
