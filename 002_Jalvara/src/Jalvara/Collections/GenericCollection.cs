/*
 * Collects objects in a list, checks them at run time against an element type fixed at
 * construction, and copies them out into a typed array. Add and both AddRange overloads apply the
 * same check and let null through unchecked.
 */
namespace Jalvara.Collections
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;

    [ DebuggerDisplay("Count = {Count}")]
    public class GenericCollection : IEnumerable<object>
    {
        private readonly Type itemType;
        public int Count
        {
            [DebuggerStepThrough]
            get => list.Count;
        }
        private readonly List<object> list = new List<object>();

        public GenericCollection(Type itemType)
        {
            Guard.NotNull(itemType, nameof(itemType));
            this.itemType = itemType;
        }

        /// <summary>
        /// True when type is itemType or derives from or implements it: with itemType
        /// typeof(IComparable), a string passes but a plain object instance throws
        /// InvalidCastException.
        /// </summary>
        private bool IsCompatible(Type type)
        {
            return itemType.IsAssignableFrom(type);
        }

        public void AddRange<T>(IEnumerable<T> items)
        {
            AddRange((IEnumerable)items);
        }

        public void AddRange(IEnumerable items)
        {
            foreach(var item in items)
            {
                // Items are added one by one, so an incompatible item throws after the earlier
                // ones are already in the list.
                if(!(item is null) && !IsCompatible(item.GetType())) throw new InvalidCastException();
                list.Add(item);
            }
        }

        public void Add(object item)
        {
            if(item is not null && !itemType.IsAssignableFrom(item.GetType())) throw new InvalidCastException();
            list.Add(item);
        }

        public IEnumerator<object> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Array ToArray(Type type)
        {
            Array array = Array.CreateInstance(type, list.Count);
            for(int index = 0; index < Count; index++) array.SetValue(list[index], index);
            return array;
        }


        /// <summary>
        /// Returns the array built for itemType, typed as object.
        /// </summary>
        public object ToArray() => ToArray(itemType);
    }
}
