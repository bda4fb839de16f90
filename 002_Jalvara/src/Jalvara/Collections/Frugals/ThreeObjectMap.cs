using System;
using System.Diagnostics.CodeAnalysis;

namespace Jalvara.Collections.Frugals
{
	/// <summary>
	/// Holds up to three entries packed at indices 0..Count-1. Keys are matched by reference, as in
	/// SingleObjectMap.
	/// </summary>
	internal sealed partial class ThreeObjectMap<TKey, TValue>
	{
		private readonly Entry[] entries = new Entry[3];
		private int count;

		private int indexOf(TKey key) 
		{
			for(var i = 0; i < count; i++) 
			{
				if(ReferenceEquals(entries[i].Key, key))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Later entries shift down one slot, and the freed last slot is cleared.
		/// </summary>
		protected internal override void RemoveEntry(TKey key) 
		{
			var index = indexOf(key);
			if(index < 0)
				return;

			count--;
			Array.Copy(entries, index + 1, entries, index, count - index);
			entries[count] = default;
		}

		/// <summary>
		/// A key already held gets the new value. With all three slots used, returns SixObjectMap
		/// without storing the entry.
		/// </summary>
		protected internal override FrugalMapStoreState InsertEntry(TKey key, TValue value) 
		{
			var index = indexOf(key);
			if(index < 0) 
			{
				if(count == entries.Length)
					return FrugalMapStoreState.SixObjectMap;

				index = count++;
				entries[index].Key = key;
			}
			entries[index].Value = value;
			return FrugalMapStoreState.Success;
		}

		protected internal override bool Search(TKey key, [NotNullWhen(true)] out TValue? value) 
		{
			var index = indexOf(key);
			if(index < 0) 
			{
				value = default;
				return false;
			}
			value = entries[index].Value!;
			return true;
		}

		/// <summary>
		/// Copies this store's entries into newMap.
		/// </summary>
		public override void Promote(FrugalMapBase<TKey, TValue> newMap) 
		{
			for(var i = 0; i < count; i++)
				newMap.InsertEntry(entries[i].Key, entries[i].Value);
		}
	}
}
