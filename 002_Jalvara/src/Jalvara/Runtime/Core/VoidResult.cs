namespace Jalvara.Runtime.Core
{
    /// <summary>
    /// Result type of completions that carry no value.
    /// </summary>
    public readonly struct VoidResult
    {
    }
}
