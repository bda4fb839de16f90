/*
 * Keeps a list in the smallest store that fits. The store is created lazily, grown on Add when it
 * is full, and grown when Capacity is raised.
 */
namespace Jalvara.Collections.Frugals
{
	public struct FrugalStructList<T>
	{
		private FrugalListBase<T>? store;

		public int Count => store?.Count ?? 0;
		
		public T this[int index] => store!.EntryAt(index);

		public int Capacity
		{
			get => store?.Capacity ?? 0;
			set 
			{
				var cap = 0;
				if(store != null)
					cap = store.Capacity;

				// Capacity only grows: 1 picks a single-item store, 2–3 a three-item store, 4–6 a
				// six-item store, and more an array store. For example, raising 3 to 5 builds a
				// six-item store and copies the old entries over. Zero or negative values change
				// nothing.
				if(cap < value) 
				{
					FrugalListBase<T> newStore;
					if(value == 1)
						newStore = new SingleItemList<T>();
					else if(value <= 3)
						newStore = new ThreeItemList<T>();
					else if(value <= 6)
						newStore = new SixItemList<T>();
					else
						newStore = new ArrayItemList<T>();

					if(store != null)
						newStore.Promote(store);

					store = newStore;

				}
			}
		}

		public FrugalStructList(int size)
		{
			this.store = null;
			Capacity = size;
		}

		internal void Add(T item)
		{
			if(store == null) 
			{
				store = new SingleItemList<T>();
			}

			var state = store.Add(item);
			if(state == FrugalListStoreState.Success)
				return;

			// The new store already holds the old entries, so the item that did not fit is added
			// to it before it replaces the old store.
			var newList = FrugalListBase<T>.NewStore(state, store);
			newList.Add(item);
			
			store = newList;
		}

		public void Remove(T item) => store!.Remove(item);

		public void RemoveAt(int index) => store!.RemoveAt(index);
	}

}
