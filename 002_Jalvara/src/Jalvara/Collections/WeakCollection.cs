/*
 * Items sit in a list of weak references, and every access locks that list. Add never checks for
 * duplicates, and enumeration removes dead entries while it copies the live ones out.
 */
namespace Jalvara.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Holds its items through weak references. Enumeration yields a snapshot of the items still
    /// alive and drops the entries whose item was collected.
    /// </summary>
    public sealed class WeakCollection<T> : IEnumerable<T> where T : class
    {
        private readonly List<WeakReference<T>> items = new List<WeakReference<T>>();

        public void Add(T item)
        {
            lock (items)
            {
                items.Add(new WeakReference<T>(item));
            }
        }

        public bool Remove(T item)
        {
            lock (items)
            {
                // Matching is by reference, not Equals. Collected entries never match, and an item
                // added twice loses only its first entry.
                var index = items.FindIndex(x => x.TryGetTarget(out var target) && ReferenceEquals(target, item));
                if (index < 0) return false;
                items.RemoveAt(index);
                return true;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The list holds strong references, so snapshot items stay alive while the enumerator
            // is held, and later Add or Remove calls do not show in it.
            var alive = new List<T>();
            lock (items)
            {
                items.RemoveAll(x =>
                {
                    if (!x.TryGetTarget(out var target)) return true;
                    alive.Add(target);
                    return false;
                });
            }
            return alive.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
