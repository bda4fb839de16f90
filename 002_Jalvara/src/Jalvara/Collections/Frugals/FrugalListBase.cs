/*
 * Defines the contract shared by the small list stores. Each store holds up to a fixed number of
 * items, and Add reports through a FrugalListStoreState either that the item was stored or which
 * larger store is needed. NewStore creates that larger store and, when it is given the old one,
 * copies the old entries in through Promote before returning it.
 */
using System.Diagnostics;

namespace Jalvara.Collections.Frugals 
{
	public abstract class FrugalListBase<T> 
	{
		public abstract int Capacity { get; }

		public abstract int Count { get; protected set; }

		internal abstract void Promote(FrugalListBase<T> store);

		protected internal abstract T EntryAt(int index);

		protected internal abstract void SetAt(int index, T item);

		protected internal abstract FrugalListStoreState Add(T item);

		public abstract void Clear();

		public abstract void RemoveAt(int index);

		public abstract bool Remove(T value);

		public abstract int IndexOf(T value);

		internal static FrugalListBase<T> NewStore(FrugalListStoreState state, FrugalListBase<T>? old = null)
		{
			Guard.Defined(state, nameof(state));

			FrugalListBase<T> list = state switch 
			{
				FrugalListStoreState.ThreeItemList => new ThreeItemList<T>(),
				FrugalListStoreState.SixItemList => new SixItemList<T>(),
				FrugalListStoreState.SingleItemList => new SingleItemList<T>(),
				FrugalListStoreState.Array => new ArrayItemList<T>(),
				_ => throw new UnreachableException()
			};

			if(old != null)
				list.Promote(old);

			return list;
		}
	}
}
