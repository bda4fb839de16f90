/*
 * Base for parsed items that record how many bytes they span.
 */
#nullable enable

using System.Runtime.CompilerServices;

namespace Jalvara.Unix.DebugLibrary.Infrastructure;

internal class LazyLoadedItem : ILazyLoadedItem
{
    public int Length { get; set; }
}
