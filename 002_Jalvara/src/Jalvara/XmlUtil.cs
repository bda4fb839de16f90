/*
 * Parses boolean text in the XML style, and also accepts "yes" and "no" in any case.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Jalvara
{
    public static class XmlUtil
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        public static bool ToBoolean(string value)
        {
            Guard.NotNullOrWhitespace(value, null, nameof(value));

            // Other values are lowercased before being passed to XmlConvert, so "TRUE" gives true
            // while "maybe" throws FormatException.
            if (String.Equals(value, "no", StringComparison.OrdinalIgnoreCase)) return false;
            else if (String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)) return true;
            else return XmlConvert.ToBoolean(value.ToLowerInvariant());
        }
    }
}
