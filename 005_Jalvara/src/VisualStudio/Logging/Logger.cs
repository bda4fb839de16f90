using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Jalvara.VisualStudio.Debugger;
using Jalvara.VisualStudio.Platform;

namespace Jalvara.VisualStudio.Logging
{
	/// <summary>
	/// Formats entries and writes one line each to the writer from Open, opened on first use.
	/// Entries below MinimumLevel are dropped, except LogAlways.
	/// </summary>
	public abstract class Logger : ILogger, IOutputWindow
	{
		private readonly ILogFormatter formatter;
		private readonly object sync = new object();
		private TextWriter writer;

		protected Logger() : this(null)
		{
		}

		protected Logger(ILogFormatter formatter)
		{
			this.formatter = formatter;
		}

		/// <summary>
		/// A logger that drops everything.
		/// </summary>
		public static ILogger None { get; } = new NullLogger();

		public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

		/// <summary>
		/// When true, lines are written on the main thread through PlatformServices.ThreadService.
		/// </summary>
		protected virtual bool RunOnMainThread => false;

		protected abstract TextWriter Open();

		public void Log(LogLevel level, string message)
		{
			if (level != LogLevel.LogAlways && level < MinimumLevel)
				return;

			var now = DateTimeOffset.Now;
			writeLine(formatter != null ? formatter.Format(level, message, now) : $"{now:HH:mm:ss.fff} {level}: {message}");
		}

		public void WriteLine(string format, params object[] args) => writeLine(string.Format(CultureInfo.CurrentCulture, format, args));

		public async Task WriteLineAsync(CancellationToken cancellationToken, string format, params object[] args)
		{
			if (RunOnMainThread)
				await PlatformServices.ThreadService.SwitchToMainThreadAsync(cancellationToken);

			write(string.Format(CultureInfo.CurrentCulture, format, args));
		}

		private void writeLine(string line)
		{
			if (RunOnMainThread)
				PlatformServices.ThreadService.RunOnUiThread(() => write(line));
			else
				write(line);
		}

		private void write(string line)
		{
			lock (sync) {
				writer ??= Open();
				writer.WriteLine(line);
				writer.Flush();
			}
		}

		/// <summary>
		/// Main thread only. Returns the output window pane, created first when missing.
		/// </summary>
		public static IVsOutputWindowPane GetOutputWindowPane(Guid paneGuid)
		{
			var window = ServiceProvider.GlobalProvider.GetService<SVsOutputWindow, IVsOutputWindow>();

			if (window.GetPane(ref paneGuid, out IVsOutputWindowPane pane).Failed()) {
				window.CreatePane(ref paneGuid, paneGuid.ToString("B"), 1, 0).ThrowOnFailure();
				window.GetPane(ref paneGuid, out pane).ThrowOnFailure();
			}

			return pane;
		}

		private sealed class NullLogger : ILogger
		{
			public void Log(LogLevel level, string message)
			{
			}
		}
	}
}
