/*
 * Ranks log severity in steps of five, from LogAlways at 0 to Error at 20.
 */
#nullable enable

namespace Jalvara.VisualStudio.Logging {
    public enum LogLevel {
        LogAlways = 0,
        Verbose = 5,
        Information = 10,
        Warning = 15,
        Error = 20
    }
}
