/*
 * Declares a disposable wrapper over a log4net logger, with checks for which levels are on and
 * methods for debug, info, trace, warn and error.
 */
using System;
using log4net;

namespace Jalvara.Logging;

public interface ILogWrapper : IDisposable
{
    bool IsDebugEnabled { get; }
    bool IsInfoEnabled { get; }
    bool IsTraceEnabled { get; }
    ILog Logger { get; }
    /// <summary>
    /// Takes a delegate that produces the message instead of a ready string.
    /// </summary>
    void Debug(Func<string> action);
    void Debug(string msg);
    void Error(string msg, Exception ex);
    void Info(Func<string> action);
    void Info(string msg);
    void Trace(Func<string> action);
    void Trace(Func<string> action, Exception ex);
    void Trace(string msg);
    void Trace(string msg, Exception ex);
    void Warn(string msg, Exception ex = default);
}
