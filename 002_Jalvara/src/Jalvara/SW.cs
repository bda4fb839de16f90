/*
 * Lazily creates an object that is held only through a WeakReference<T>, and creates it again
 * after it has been collected.
 */
using System.ComponentModel;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    /// <summary>
    /// Contains helper functions used only in this assembly or referencing assemblies.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class SW
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T GetTarget<T>(ref WeakReference<T> wr) where T : class, new() => GetTarget<T>(ref wr, () => new T());

        /// <summary>
        /// The field is passed by ref, so a WeakReference created here for a null field is stored
        /// back in the caller's field. For example, a null field gets a new reference and a
        /// factory-made object; later calls return that object until the GC collects it, and then
        /// the factory runs again.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T GetTarget<T>(ref WeakReference<T> wr, Func<T> factory)
            where T : class
        {
            if (wr == null)
                wr = new WeakReference<T>(null);

            if (!wr.TryGetTarget(out T value))
            {
                value = factory();
                wr.SetTarget(value);
            };

            return value;
        }
    }
}
