/*
 * Wraps a string section's bytes and reads strings by byte offset; the checked cast throws
 * OverflowException for offsets above int.MaxValue, and Slice throws for offsets past the end.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Jalvara.Unix.DebugLibrary.Elf;

internal sealed class StringTable : IStringTable
{
    private readonly ReadOnlyMemory<byte> data;
    private readonly ILogger<StringTable> log;

    public StringTable(ReadOnlyMemory<byte> data, ILogger<StringTable> logger)
    {
        log = logger;
        this.data = data;
    }

    /// <summary>
    /// The NUL-terminated UTF-8 string starting at the offset.
    /// </summary>
    public string GetAt(ulong offset) => Utils.DwarfUtils.ReadString(data.Span.Slice(checked((int)offset)), out _);
}
