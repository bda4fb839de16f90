/*
 * Debugger view that shows a long as hexadecimal text from ToHex(8), hiding the wrapper itself.
 */
using System.Diagnostics;

namespace Jalvara.Runtime
{
    class HexDecimalNumberDebuggerView
    {
        private readonly long value;
        public HexDecimalNumberDebuggerView(long value)
        {
            this.value = value;
        }
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public string Value => value.ToHex(8);
    }
}
