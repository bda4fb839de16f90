/*
 * Declares how one log entry's level, message and timestamp become a single string.
 */
using System;

#nullable enable

namespace Jalvara.VisualStudio.Logging {
    public interface ILogFormatter {
        string Format(LogLevel level, string message, DateTimeOffset dt);
    }
}
