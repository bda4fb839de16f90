namespace Jalvara.Unix.DebugLibrary.Infrastructure;

/// <summary>
/// An item read by a lazy parser, with the byte length it covers.
/// </summary>
internal interface ILazyLoadedItem
{
    int Length { get; }
}
