/*
 * Wraps either a ready enumerator or a factory that makes one as an IEnumerable<T> that may be
 * enumerated only once per instance.
 */
namespace Jalvara.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public sealed class Enumerable<T> : IEnumerable<T>
    {
        private readonly Func<IEnumerator<T>> factory;
        private IEnumerator<T>? enumerator;
        public Enumerable(IEnumerator<T> enumerator) : this(() => enumerator)
        {
            Guard.NotNull(enumerator, nameof(enumerator));
        }

        public Enumerable(Func<IEnumerator<T>> factory)
        {
            this.factory = factory;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The stored enumerator marks the instance as used: a second GetEnumerator call throws
            // InvalidOperationException, so the factory runs at most once.
            if(enumerator is not null) throw new InvalidOperationException();
            enumerator = factory();
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    }
}
