using System;

namespace Jalvara.VisualStudio {
    /// <summary>
    /// Language GUIDs as the debugger's GetLanguageInfo returns them (the CorSym language ids).
    /// </summary>
    public static class LanguageIds {
        public static readonly Guid Cpp = new Guid( "3A12D0B7-C26C-11D0-B442-00A0244A1DD2" );

        public static readonly Guid C = new Guid( "63A08714-FC37-11D2-904C-00C04FA302A1" );

        /// <summary>
        /// Managed C++.
        /// </summary>
        public static readonly Guid MCpp = new Guid( "4B35FDE8-07C6-11D3-9053-00C04FA302A1" );
    }
}
