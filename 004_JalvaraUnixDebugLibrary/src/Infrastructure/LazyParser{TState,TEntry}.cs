#nullable enable

using Microsoft.Extensions.Logging;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Units;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Jalvara.Unix.DebugLibrary.Infrastructure;

/// <summary>
/// Base for parsers that decode entries from a section on demand, caching each one so a second walk
/// replays the cache before reading further.
/// </summary>
internal abstract class LazyParser<TState, TEntry>
    where TState : LazyParsingState, new()
    where TEntry : class, ILazyLoadedItem
{
    /// <summary>
    /// True once parsingState has been dropped; from then on every entry is cached in entries.
    /// </summary>
    [MemberNotNullWhen(false, nameof(parsingState))]
    [MemberNotNullWhen(true, nameof(entries))]
    public bool DoneParsing => parsingState is null;

    protected LazyParser(ReadOnlyMemory<byte> sectionData, ILogger<LazyParser<TState, TEntry>> log)
        : this(log)
    {
        // Set after the chained constructor has created the state, so it overwrites the reader
        // that new TState() produced.
        parsingState!.SectionData = new MemoryReader(sectionData);
    }

    protected LazyParser(ILogger<LazyParser<TState, TEntry>> log)
    {
        this.log = log;
        parsingState = new TState();
    }

    private protected TState? parsingState;
    private protected ILogger<LazyParser<TState, TEntry>> log;
    private protected List<TEntry>? entries;

    private protected abstract TEntry? ReadEntry(ref MemoryReader reader);

    private protected virtual LazyLoadingMode LazyLoadingMode { get; }

    private protected void onParsingDone()
    {
        // Parsing can end before any entry was read, and DoneParsing promises the list.
        entries ??= new();
        parsingState = null;
    }

    private protected IEnumerable<TEntry> GetAllEntries()
    {
        if (DoneParsing)
        {
            foreach (var item in entries)
                yield return item;
            yield break;
        }

        // Copied by value, so the stored state only moves forward when it is written back after
        // each read.
        var reader = parsingState.SectionData;
        // With no section data supplied, a derived class must override LoadSectionData or this
        // throws.
        if (parsingState.IsEmpty)
        {
            var data = LoadSectionData();
            parsingState.SectionData = new MemoryReader(data, DwarfIntSize.Bit32);
        }

        for (int i = 0; ; i++)
        {
            TEntry? entry;
            // Cached entries are replayed first, so several enumerations can share one parse.
            if (entries != null && i < entries.Count)
                yield return entries[i];
            else
            {
                // Taken from the state before each read: the section may have been loaded after the
                // copy above, and another walk of this parser may have read further, or finished.
                if (DoneParsing)
                    break;
                reader = parsingState.SectionData;
                entry = ReadEntry(ref reader);
                // Written back at once so a caller that stops early resumes after this entry.
                parsingState.SectionData = reader;
                if (entry is null)
                {
                    // A null entry ends the walk in StopWhenDone mode, and otherwise ends it only
                    // when the reader is empty; more data means the reader skips on (i counts
                    // cached entries only).
                    if (LazyLoadingMode == LazyLoadingMode.StopWhenDone)
                        break;
                    else if (reader.CanRead)
                    {
                        i--;
                        continue;
                    }
                    else
                    {
                        onParsingDone();
                        break;
                    }
                }

                (entries ??= new()).Add(entry);
                yield return entry;

                // Reading the last byte finishes parsing, so the next call serves only the cache.
                if (!reader.CanRead)
                    onParsingDone();
            }
        }
    }

    internal TEntry GetEntry(Func<TEntry, bool> predicate)
    {
        // A missing match is reported as EntryPointNotFoundException.
        if (!TryGetEntry(predicate, out var result))
            throw new EntryPointNotFoundException();

        return result;
    }

    internal virtual bool TryGetEntry(
        Func<TEntry, bool> predicate,
        [NotNullWhen(true)] out TEntry? result)
    {
        result = GetAllEntries()
            .FirstOrDefault(predicate);

        return result is not null;
    }

    private protected virtual ReadOnlyMemory<byte> LoadSectionData() =>
        throw new NotImplementedException();
}
