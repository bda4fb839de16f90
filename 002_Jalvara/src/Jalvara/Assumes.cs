using System;
using System.Diagnostics.CodeAnalysis;

namespace Jalvara
{
    /// <summary>
    /// Internal checks of the library's own assumptions. Internal so that a caller's
    /// <c>Microsoft.Assumes</c> is not shadowed.
    /// </summary>
    internal static class Assumes
    {
        public static void NotNull<T>([NotNull] T value)
        {
            if (value is null)
                throw new InvalidOperationException("An unexpected null value was found.");
        }
    }
}
