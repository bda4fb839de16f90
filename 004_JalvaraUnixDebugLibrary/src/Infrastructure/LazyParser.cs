/*
 * Gives parsers that need no state of their own a LazyParser whose state type is a nested, empty
 * LazyParsingState subclass, so a subclass names only its entry type.
 */
using ELFSharp.ELF.Sections;

using Microsoft.Extensions.Logging;

namespace Jalvara.Unix.DebugLibrary.Infrastructure
{
    internal abstract class LazyParser<TEntry>
       : LazyParser<
           LazyParser<TEntry>.GenericLazyParserState,
           TEntry>
        where TEntry : class, ILazyLoadedItem
    {
        protected LazyParser(ILogger<LazyParser<LazyParser<TEntry>.GenericLazyParserState, TEntry>> log) : base(log)
        {
        }

        internal class GenericLazyParserState : LazyParsingState
        {
            public GenericLazyParserState() : base()
            {
            }
        }
    }
}
