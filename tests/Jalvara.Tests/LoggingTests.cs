/*
 * Exercises the library's log4net layer through xunit facts that each read back rendered events
 * from a MemoryAppender. Most facts build an isolated repository with NewLog and flatten the
 * captured events with Lines into LEVEL:message strings, so assertions compare plain arrays in
 * emission order. The last two facts use the library's shared repository instead. One checks that
 * the assembly is mapped to that repository. The other routes Microsoft.Extensions.Logging calls
 * into it, using a fresh logger name so that state left by other facts does not leak in.
 */
using System;
using System.IO;
using System.Linq;
using Jalvara.IO;
using Jalvara.Logging;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using Xunit;
using JPropertyFilter = Jalvara.Logging.Filter.PropertyFilter;

namespace Jalvara.Tests;

#pragma warning disable CS0618 // the library marks its ILog extensions obsolete
public class LoggingTests
{
    // A repository of the library's own type per test, so tests share no log4net state.
    internal static (ILog Log, MemoryAppender Memory, Hierarchy Repository) NewLog(Level rootLevel)
    {
        // The Guid suffix keeps repository names unique, because log4net refuses to create a
        // second repository under a name already in use.
        var repository = (Hierarchy)LogManager.CreateRepository("t-" + Guid.NewGuid(), typeof(LoggerRepository));
        repository.Root.Level = rootLevel;
        repository.Configured = true; // an unconfigured hierarchy logs nothing
        // Loggers are looked up by repository name, so this logger belongs to the hierarchy just
        // built rather than to the default one.
        var log = LogManager.GetLogger(repository.Name, "test");
        var memory = new MemoryAppender();
        log.AddAppender(memory);
        return (log, memory, repository);
    }

    internal static string[] Lines(MemoryAppender memory)
        => memory.GetEvents().Select(e => e.Level.Name + ":" + e.RenderedMessage).ToArray();

    [Fact]
    public void WrapperAndExtensions_WriteEachLevelToTheAppender()
    {
        // Level.All lets every level through, including TRACE and VERBOSE, which sit below DEBUG.
        var (log, memory, _) = NewLog(Level.All);
        var wrapper = log.Wrapper();

        wrapper.Trace("t");
        wrapper.Debug(() => "d");
        wrapper.Info("i");
        wrapper.Warn("w");
        // The cast picks the overload taking an exception; a null exception must still log at
        // ERROR.
        wrapper.Error("e", (Exception?)null);
        log.Fatal("f");
        log.Critical("c");
        log.Verbose("v");

        // The expected order matches the call order above, since MemoryAppender keeps events as
        // they arrive.
        Assert.Equal(new[] { "TRACE:t", "DEBUG:d", "INFO:i", "WARN:w", "ERROR:e", "FATAL:f", "CRITICAL:c", "VERBOSE:v" }, Lines(memory));

        memory.Clear();
        // Both Trace overloads, the plain message and the message factory, must put each
        // dictionary entry into the event's properties.
        var props = new System.Collections.Generic.Dictionary<string, object> { ["p"] = 1 };
        log.Trace("pt", props);
        log.Trace(() => "pf", props);
        Assert.All(memory.GetEvents(), e => Assert.Equal(1, e.Properties["p"]));
        Assert.Equal(new[] { "TRACE:pt", "TRACE:pf" }, Lines(memory));
    }

    [Fact]
    public void Wrapper_RefreshesOnConfigurationChange_AndStopsAfterDispose()
    {
        var (log, _, repository) = NewLog(Level.Debug);
        var wrapper = log.Wrapper();
        Assert.True(wrapper.IsDebugEnabled);

        repository.Root.Level = Level.Info;
        // The wrapper sees the new root level only after ConfigurationChanged is raised, which is
        // what makes it recompute its cached flags.
        repository.RaiseConfigurationChanged(EventArgs.Empty);
        Assert.False(wrapper.IsDebugEnabled);

        ((IDisposable)wrapper).Dispose();
        wrapper.IsDebugEnabled = true; // a refresh would overwrite the cached flag
        repository.ResetConfiguration(); // raises ConfigurationReset
        Assert.True(wrapper.IsDebugEnabled);
    }

    [Fact]
    public void XmlConfiguration_AndFilterOfPropertyFilters_PassesOnlyMatchingEvents()
    {
        var (log, _, repository) = NewLog(Level.All);
        // The config goes to a unique temp file and is deleted right after Configure; Watch is
        // false, so nothing needs the file later.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
        File.WriteAllText(file, """
            <log4net>
              <appender name="mem" type="log4net.Appender.MemoryAppender">
                <filter type="Jalvara.Logging.Filter.AndFilter, Jalvara">
                  <acceptOnMatch value="true" />
                  <filter type="Jalvara.Logging.Filter.PropertyFilter, Jalvara">
                    <key value="user" /><stringToMatch value="bob" /><minLevel value="INFO" />
                  </filter>
                </filter>
                <filter type="log4net.Filter.DenyAllFilter" />
              </appender>
              <root><level value="ALL" /><appender-ref ref="mem" /></root>
            </log4net>
            """);
        try
        {
            // Configuring the repository wires the mem appender to its root from the XML; the
            // MemoryAppender that NewLog attached is not read in this fact.
            new SwLoggingConfigurationAttribute { ConfigFile = file, Watch = false }.Configure(typeof(PathUtils).Assembly, repository);
        }
        finally { File.Delete(file); }

        // Of these three events only bob at WARN passes: bob at DEBUG falls below minLevel INFO,
        // and alice fails the string match, so DenyAllFilter drops both.
        foreach (var (user, level) in new[] { ("bob", Level.Warn), ("bob", Level.Debug), ("alice", Level.Warn) })
        {
            // The filter reads the user key from the event's properties, which log4net fills from
            // ThreadContext when the event is logged.
            ThreadContext.Properties["user"] = user;
            log.Logger.Log(typeof(LoggingTests), level, user + "@" + level.Name, null);
        }
        // Removing the key keeps it from reaching events logged later on this thread.
        ThreadContext.Properties.Remove("user");

        // The appender is fetched by the name given in the XML, since the configurator created it.
        var memory = (MemoryAppender)repository.GetAppenders().Single(a => a.Name == "mem");
        Assert.Equal(new[] { "WARN:bob@WARN" }, Lines(memory));
    }

    [Fact]
    public void PropertyFilter_LeavesNonMatchingEventsNeutral()
    {
        var (log, _, repository) = NewLog(Level.All);
        LoggingEvent Event(string user, Level level)
        {
            var e = new LoggingEvent(typeof(LoggingTests), repository, "test", level, "m", null);
            e.Properties["user"] = user;
            return e;
        }
        // The filter is built by hand with AcceptOnMatch true, and ActivateOptions runs after its
        // properties are set and before Decide, as a configurator would do.
        var filter = new JPropertyFilter { Key = "user", StringToMatch = "bob", AcceptOnMatch = true };
        filter.ActivateOptions();

        // A mismatch yields Neutral rather than Deny, which leaves the decision to later filters
        // in the chain; the DenyAllFilter in the XML fact relies on this.
        Assert.Equal(log4net.Filter.FilterDecision.Neutral, filter.Decide(Event("alice", Level.Warn)));
    }

    [Fact]
    public void ModuleInitializer_MapsTheAssemblyToItsOwnRepository()
    {
        // No setup runs in this fact, so the mapping must already be in place once the assembly is
        // loaded.
        var repository = LogManager.GetRepository(typeof(PathUtils).Assembly);

        Assert.Equal(LoggingConstants.Repository, repository.Name);
        Assert.IsType<LoggerRepository>(repository);
    }

    [Fact]
    public void AddLog4Net_LogsThroughLog4NetAtItsLevels()
    {
        // This fact uses the shared repository, so a unique logger name keeps its appender and
        // level apart from other facts.
        var name = "mel-" + Guid.NewGuid();
        // Marked configured for the same reason as in NewLog.
        LogManager.GetRepository(LoggingConstants.Repository).Configured = true;
        var log = LogManager.GetLogger(LoggingConstants.Repository, name);
        var memory = new MemoryAppender();
        log.AddAppender(memory);
        ((Logger)log.Logger).Level = Level.Warn;
        using var factory = new LoggerFactory().AddLog4Net();
        var logger = factory.CreateLogger(name);

        logger.LogInformation("skipped");
        // The {0} placeholder is filled before the message reaches log4net, giving the rendered
        // text w 1.
        logger.LogWarning("w {0}", 1);
        logger.LogCritical(new InvalidOperationException("boom"), "c");

        Assert.False(logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information));
        Assert.Equal(new[] { "WARN:w 1", "CRITICAL:c" }, Lines(memory));
        // The exception passed to LogCritical travels as the ExceptionObject of the second
        // captured event.
        Assert.Equal("boom", memory.GetEvents()[1].ExceptionObject?.Message);
    }
}
