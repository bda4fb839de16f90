/*
 * Wraps a log4net ILog and caches whether Debug, Trace, Info and Verbose are enabled in public
 * fields, so the gated methods check a field instead of the logger. The constructor subscribes to
 * the repository's ConfigurationChanged and ConfigurationReset events, refreshes the cache on each
 * one and then calls the OnRepoConfigurationChanged hook; disposing unsubscribes. The delegate
 * overloads build their message only when the level is on, and some route through run so that an
 * exception from the message builder is logged as an error instead of escaping. The explicit ILog
 * members forward straight to the wrapped logger.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using SL = log4net;
using log4net;
using log4net.Core;
using log4net.Repository;
using log4net.Util;
using Jalvara.Logging;

namespace Jalvara.Logging
{
	[DebuggerStepThrough]
	public class LogWrapper : ILogWrapper, System.IDisposable, ILog, ILoggerWrapper
	{
		/// <summary>
		/// The ILogWrapper flags read the fields as of the last refresh, while the ILog flags below
		/// query the wrapped logger on every call.
		/// </summary>
		bool ILogWrapper.IsDebugEnabled => IsDebugEnabled;
		bool ILogWrapper.IsTraceEnabled => IsTraceEnabled;
		bool ILogWrapper.IsInfoEnabled => IsInfoEnabled;

		/// <summary>
		/// Set only by refreshEnabledFlags, at construction and on each configuration event.
		/// </summary>
		public bool IsTraceEnabled;
		public bool IsInfoEnabled;
		public bool IsDebugEnabled;
		public ILog Logger { get; }
		public bool IsVerboseEnabled;

		public bool IsEnabledFor(Level lvl) => Logger.Logger.IsEnabledFor(lvl);

		bool ILog.IsDebugEnabled => Logger.IsDebugEnabled;
		bool ILog.IsInfoEnabled => Logger.IsInfoEnabled;
		bool ILog.IsWarnEnabled => Logger.IsWarnEnabled;
		bool ILog.IsErrorEnabled => Logger.IsErrorEnabled;
		bool ILog.IsFatalEnabled => Logger.IsFatalEnabled;

		ILogger ILoggerWrapper.Logger => Logger.Logger;

		[DebuggerStepThrough]
		public LogWrapper(ILog log)
		{
			Logger = log;
			// Both events share one handler; without these subscriptions the cached flags would
			// keep the values read here after the configuration changes.
			log.Logger.Repository.ConfigurationChanged += Repository_ConfigurationChanged;
			log.Logger.Repository.ConfigurationReset += Repository_ConfigurationChanged;
			// Runs OnRepoConfigurationChanged before any derived constructor body, so an override
			// must not rely on state that body sets up.
			refreshEnabledFlags(log);
		}

		private void Repository_ConfigurationChanged(object sender, System.EventArgs e)
		{
			refreshEnabledFlags(Logger);
		}

		private void detach() => detach(Logger);
		private void detach(ILog log)
		{
			log.Logger.Repository.ConfigurationChanged -= Repository_ConfigurationChanged;
			log.Logger.Repository.ConfigurationReset -= Repository_ConfigurationChanged;
		}

		private void refreshEnabledFlags(ILog log)
		{
			IsDebugEnabled = log.IsDebugEnabled;
			IsTraceEnabled = log.IsTraceEnabled();
			IsInfoEnabled = log.IsInfoEnabled;
			IsVerboseEnabled = log.Logger.IsEnabledFor(Level.Verbose);

			OnRepoConfigurationChanged(log.Logger.Repository);
		}

		/// <summary>
		/// Empty extension point, called after the flags are updated, once from the constructor and
		/// again on every repository configuration change or reset.
		/// </summary>
		protected virtual void OnRepoConfigurationChanged(ILoggerRepository repository)
		{
		}

		public void Error(string msg, IReadOnlyDictionary<string, object> properties, System.Exception exception = null)
		{
			if (Logger.IsErrorEnabled) Logger.Log(Level.Error, msg, typeof(LogWrapper), properties, exception);
		}

		public void Trace(string msg, IReadOnlyDictionary<string, object> properties)
		{
			// Context properties are copied first and the caller's are added after them;
			// Dictionary.Add throws ArgumentException when a caller key repeats a ThreadContext
			// key, and a null properties argument throws in the foreach.
			var props = new Dictionary<string, object>();
			foreach (var key in ThreadContext.Properties.GetKeys())
				props.Add(key, ThreadContext.Properties[key]);
			foreach (var pair in properties)
				props.Add(pair.Key, pair.Value);
			if (IsTraceEnabled)
				Logger.Trace(msg, typeof(LogWrapper), props);
		}

		public void Trace(string msg)
		{
			if (IsTraceEnabled) Logger.Trace(msg);
		}

		public void Trace(string msg, System.Exception ex)
		{
			if (IsTraceEnabled) Logger.Trace(msg, ex);
		}

		public void Trace(System.Func<string> action)
		{
			// The message is built only when tracing is on; run catches an exception thrown while
			// building it and logs it as an error.
			if (IsTraceEnabled) run(() => Logger.Trace(action.Invoke()));
		}

		public void Trace(System.Func<string> action, System.Exception ex)
		{
			// Passing ex to run keeps the traced exception in the log even if building the message
			// fails.
			if (IsTraceEnabled) run(() => Logger.Trace(action.Invoke(), ex), ex);
		}

		/// <summary>
		/// Verbose, Log, Error and Warn skip the cached flags and call the wrapped logger directly.
		/// </summary>
		public void Verbose(string message) => Logger.Verbose(message);
		public void Log(Level level, string message) => Logger.Log(level, message);

		public void Debug(string msg)
		{
			if (IsDebugEnabled) Logger.Debug(msg);
		}
		public void Debug(System.Func<string> action)
		{
			// Unlike the Trace and Info delegate overloads, an exception from the delegate here is
			// not caught and reaches the caller.
			if (IsDebugEnabled) Logger.Debug(action.Invoke());
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		[DebuggerStepThrough]
		public void Debug(string msg, IReadOnlyDictionary<string, object> properties)
		{
			if (IsDebugEnabled)
				Logger.Debug(msg, typeof(LogWrapper), properties);
		}

		/// <summary>
		/// Unsubscribes from ConfigurationChanged and ConfigurationReset so the repository stops
		/// calling back into this wrapper.
		/// </summary>
		void System.IDisposable.Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The event subscriptions hold a reference to this wrapper, so a wrapper that is
				// never disposed stays reachable for as long as the repository does.
				detach();
			}

		}

		/// <summary>
		/// Unlike the other delegate overloads, this runs the delegate with no level check; if the
		/// delegate throws, the exception itself is logged at error level in place of the message.
		/// </summary>
		public void Error(System.Func<string> action)
		{
			try
			{
				Logger.Error(action.Invoke());
			}
			catch (System.Exception e)
			{
				Logger.Error(e);
			}
		}

		public void Error(string msg) => Logger.Error(msg);

		public void Error(string msg, System.Exception ex) => Logger.Error(msg, ex);

		public void Warn(string msg, System.Exception ex = null) => Logger.Warn(msg, ex);

		public void Info(System.Func<string> action)
		{
			// The inner Info(string) checks IsInfoEnabled again before logging.
			if (IsInfoEnabled) run(() => Info(action.Invoke()));
		}

		public void Info(string msg)
		{
			if (IsInfoEnabled) Logger.Info(msg);
		}

		/// <summary>
		/// A failure from message building is logged at error level with its message and exception;
		/// the traced exception, when given, is logged after it so it is not lost.
		/// </summary>
		private void run(System.Action action, System.Exception ex = null)
		{
			try
			{
				action.Invoke();
			}
			catch (System.Exception e)
			{
				Logger.Error("LogWrapper Error generating log: " + e.Message, e);
				if (ex != null)
				{
					Logger.Error("traced exception: " + ex.Message, ex);
				}
			}
		}

		#region client logging stuff
		/// <summary>
		/// Each explicit ILog member forwards the same arguments to the matching method of the
		/// wrapped logger, which applies its own level check.
		/// </summary>
		void SL.ILog.Debug(object message) => Logger.Debug(message);
		void SL.ILog.Debug(object message, System.Exception exception) => Logger.Debug(message, exception);
		void SL.ILog.DebugFormat(string format, params object[] args) => Logger.DebugFormat(format, args);
		void SL.ILog.DebugFormat(string format, object arg0) => Logger.DebugFormat(format, arg0);
		void SL.ILog.DebugFormat(string format, object arg0, object arg1) => Logger.DebugFormat(format, arg0, arg1);
		void SL.ILog.DebugFormat(string format, object arg0, object arg1, object arg2) => Logger.DebugFormat(format, arg0, arg1, arg2);
		void SL.ILog.DebugFormat(System.IFormatProvider provider, string format, params object[] args) => Logger.DebugFormat(provider, format, args);
		void SL.ILog.Info(object message) => Logger.Info(message);
		void SL.ILog.Info(object message, System.Exception exception) => Logger.Info(message, exception);
		void SL.ILog.InfoFormat(string format, params object[] args) => Logger.InfoFormat(format, args);
		void SL.ILog.InfoFormat(string format, object arg0) => Logger.InfoFormat(format, arg0);
		void SL.ILog.InfoFormat(string format, object arg0, object arg1) => Logger.InfoFormat(format, arg0, arg1);
		void SL.ILog.InfoFormat(string format, object arg0, object arg1, object arg2) => Logger.InfoFormat(format, arg0, arg1, arg2);
		void SL.ILog.InfoFormat(System.IFormatProvider provider, string format, params object[] args) => Logger.InfoFormat(provider, format, args);
		void SL.ILog.Warn(object message) => Logger.Warn(message);
		void SL.ILog.Warn(object message, System.Exception exception) => Logger.Warn(message, exception);
		void SL.ILog.WarnFormat(string format, params object[] args) => Logger.WarnFormat(format, args);
		void SL.ILog.WarnFormat(string format, object arg0) => Logger.WarnFormat(format, arg0);
		void SL.ILog.WarnFormat(string format, object arg0, object arg1) => Logger.WarnFormat(format, arg0, arg1);
		void SL.ILog.WarnFormat(string format, object arg0, object arg1, object arg2) => Logger.WarnFormat(format, arg0, arg1, arg2);
		void SL.ILog.WarnFormat(System.IFormatProvider provider, string format, params object[] args) => Logger.WarnFormat(provider, format, args);
		void SL.ILog.Error(object message) => Logger.Error(message);
		void SL.ILog.Error(object message, System.Exception exception) => Logger.Error(message, exception);
		void SL.ILog.ErrorFormat(string format, params object[] args) => Logger.ErrorFormat(format, args);
		void SL.ILog.ErrorFormat(string format, object arg0) => Logger.ErrorFormat(format, arg0);
		void SL.ILog.ErrorFormat(string format, object arg0, object arg1) => Logger.ErrorFormat(format, arg0, arg1);
		void SL.ILog.ErrorFormat(string format, object arg0, object arg1, object arg2) => Logger.ErrorFormat(format, arg0, arg1, arg2);
		void SL.ILog.ErrorFormat(System.IFormatProvider provider, string format, params object[] args) => Logger.ErrorFormat(provider, format, args);
		void SL.ILog.Fatal(object message) => Logger.Fatal(message);
		void SL.ILog.Fatal(object message, System.Exception exception) => Logger.Fatal(message, exception);
		void SL.ILog.FatalFormat(string format, params object[] args) => Logger.FatalFormat(format, args);
		void SL.ILog.FatalFormat(string format, object arg0) => Logger.FatalFormat(format, arg0);
		void SL.ILog.FatalFormat(string format, object arg0, object arg1) => Logger.FatalFormat(format, arg0, arg1);
		void SL.ILog.FatalFormat(string format, object arg0, object arg1, object arg2) => Logger.FatalFormat(format, arg0, arg1, arg2);
		void SL.ILog.FatalFormat(System.IFormatProvider provider, string format, params object[] args) => Logger.FatalFormat(provider, format, args);
		#endregion
	}
}
