/*
 * Wraps a map store that is created as a single-entry map on the first write. When an insert
 * reports that it needs a larger store, the setter switches to that store and repeats the insert.
 * Reading a missing key throws ArgumentOutOfRangeException.
 */
using System;
namespace Jalvara.Collections.Frugals
{
	public struct FrugalMap<TKey, TValue> where TKey : class
	{
		private FrugalMapBase<TKey, TValue> store;

		public TValue this[TKey key] 
		{
			get 
			{
				if(store != null) 
				{
					if(store.Search(key, out var value))
						return value;
				}

				throw new ArgumentOutOfRangeException(nameof(key));
			}
			set 
			{
				if(store == null) 
				{
					store = new SingleObjectMap<TKey, TValue>();
				}

				var state = store.InsertEntry(key, value);
				if(state == FrugalMapBase<TKey, TValue>.FrugalMapStoreState.Success)
					return;

				var newStore = FrugalMapBase<TKey, TValue>.New(state, store);
				store.Promote(newStore);
				store = newStore;
				store.InsertEntry(key, value);
			}
		}

		public void Add(TKey key, TValue value) 
		{
			this[key] = value;
		}
	}
}
