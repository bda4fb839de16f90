using Jalvara.VisualStudio.Logging;

namespace Jalvara.VisualStudio.Debugger
{
	/// <summary>
	/// Writes log entries. Declared here rather than in Jalvara.VisualStudio.Logging, where it would
	/// hide MSBuild's ILogger from OutputWindowBuildLogger.
	/// </summary>
	public interface ILogger
	{
		void Log(LogLevel level, string message);
	}
}
