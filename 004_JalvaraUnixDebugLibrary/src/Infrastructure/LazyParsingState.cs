/*
 * Holds the section bytes and offset a lazy parser keeps; empty means a zero-length buffer.
 */
using ELFSharp.ELF.Sections;

namespace Jalvara.Unix.DebugLibrary.Infrastructure;

internal abstract class LazyParsingState
{
    internal MemoryReader SectionData;

    public double SectionOffset;

    internal virtual bool IsEmpty
        => SectionData.Buffer.IsEmpty;

    protected LazyParsingState() { }
}
