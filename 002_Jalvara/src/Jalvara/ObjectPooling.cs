using Microsoft.Extensions.ObjectPool;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Jalvara
{
    /// <summary>
    /// DefaultObjectPool keeps at most twice the processor count of idle lists by default. Extra
    /// returned lists are dropped.
    /// </summary>
    public class ListObjectPool<T> : DefaultObjectPool<List<T>>
    {
        /// <summary>
        /// Lists are cleared on return, so a rented list always starts empty but keeps its
        /// capacity.
        /// </summary>
        public ListObjectPool() : base(new FactoryObjectPoolPolicy<List<T>>(() => new List<T>(), 10, x => x.Clear()))
        {
        }
    }

    public sealed class FactoryObjectPoolPolicy<T> : PooledObjectPolicy<T>
    {
        private readonly Func<T> factory;
        private readonly Func<T, bool>? onReturn;

        public FactoryObjectPoolPolicy(
            // How do you create instances of T?
            Func<T> factory,
            // How many T instances can we store in the pool?
            int cacheSize = 10,
            // What do we need to do when we return a T?
            Action<T>? onReturn = null)
        {
            this.factory = factory;
            if (onReturn is not null)
            {
                this.onReturn = obj => { onReturn(obj); return true; };
            }
        }

        public override T Create()
        {
            return this.factory();
        }

        /// <summary>
        /// Every returned object is accepted. The onReturn action can reset an object but cannot
        /// reject it.
        /// </summary>
        public override bool Return(T obj)
        {
            if (this.onReturn is not null && !this.onReturn(obj)) return false;
            return true;
        }
    }
}
