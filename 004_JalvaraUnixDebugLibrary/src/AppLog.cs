/*
 * Provides logging support for the DWARF reader: a fallback that replaces a missing logger factory
 * with one that discards output, typed log messages for parsing steps, and shared boxed constants.
 * Each message method is an extension on a logger typed by the class that logs it.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalvara.Unix.DebugLibrary {
    /// <summary>
    /// Lets constructors take an optional factory and still always hold a usable one.
    /// </summary>
    internal static class AppLog {
        /// <summary>
        /// The given factory, or a factory that logs nothing when none is given.
        /// </summary>
        internal static ILoggerFactory Safe(ILoggerFactory? loggerFactory) => loggerFactory ?? NullLoggerFactory.Instance;
    }

    internal static partial class LoggerMessages {
        /// <summary>
        /// Trace level with event id 1; it fires once per attribute, so it only shows when trace
        /// logging is on.
        /// </summary>
        [LoggerMessage(EventId=1, Message = "Reading attribute {kind} (Form: {form})", Level = LogLevel.Trace)]
        public static partial void AttributeRead(this ILogger<DebugInfos.DebugInformationEntry> logger, 
				Utils.DwarfAttributeKind kind, Utils.DwarfAttributeForm form);
        /// <summary>
        /// Unpacks an abbreviation attribute into its kind and form for the message above.
        /// </summary>
        internal static void AttributeRead(this ILogger<DebugInfos.DebugInformationEntry> logger, Abbreviations.AbbrevAttribute attr)
            => logger.AttributeRead(attr.Kind, attr.Form);

        [LoggerMessage(EventId=2, Message ="Reading DIE entry {code} ({nbAttr} attrs)", Level = LogLevel.Trace)]
        public static partial void DieReadStart(this ILogger<Infrastructure.LazyParser<Units.CompilationUnitData.ParsingState, DebugInfos.DebugInformationEntry>> logger, ulong code, int nbAttr);

        /// <summary>
        /// Debug level, logged once per abbreviation as the table is built.
        /// </summary>
        [LoggerMessage(EventId = 3, Message = "Creating abbrev {code} ({tag}) [HasChild: {hasChild}]", Level = LogLevel.Debug)]
        public static partial void CreatingAbbrev(this ILogger<Abbreviations.AbbreviationTable> logger, ulong code, DW_TAG tag, bool hasChild);

        [LoggerMessage(EventId = 4, Message = "Abbrev {code} variable size. Attribute {kind} ({form})", Level = LogLevel.Debug)]
        public static partial void VariableSizeAbbrev(this ILogger<Abbreviations.AbbreviationItem> logger, ulong code, Utils.DwarfAttributeKind kind, Utils.DwarfAttributeForm form);
    }
}

namespace Jalvara.Unix.DebugLibrary.Utils {
    /// <summary>
    /// Shared boxed values, so code that returns object can hand out these instances instead of
    /// boxing a new value each time.
    /// </summary>
    internal static class BoxedValues {
        /// <summary>
        /// Boxed 0uL object.
        /// </summary>
        public static object ZeroU64 { get; } = 0uL;
        /// <summary>
        /// Boxed <see langword="true"/> object.
        /// </summary>
        public static object True { get; } = true;
        /// <summary>
        /// Boxed <see langword="false"/> object.
        /// </summary>
        public static object False { get; } = false;
    }
}
