/*
 * Stores at most one item, with count tracking whether the slot is in use; Add reports
 * ThreeItemList once the slot is taken.
 */
using System;
namespace Jalvara.Collections.Frugals
{
	public sealed partial class SingleItemList<T> : FrugalListBase<T>
	{
		private int count;
		private T? entry;

		public override int Count 
		{ 
			get => count;
			protected set 
			{
				if(value < 0 || 1 < value)
					throw new ArgumentOutOfRangeException(nameof(value));

				count = value;
			}
		}

		public override int Capacity => 1;

		internal override void Promote(FrugalListBase<T> oldList)
		{
			// Only a store holding exactly one entry can be moved in here.
			if(oldList.Count != 1)
				throw new ArgumentOutOfRangeException(nameof(oldList));

			Count = oldList.Count;
			SetAt(0, oldList.EntryAt(0));
		}

		protected internal override FrugalListStoreState Add(T item)
		{
			if(count == 0) 
			{
				entry = item;
				checked {count++;}
				return FrugalListStoreState.Success;
			}
			return FrugalListStoreState.ThreeItemList;
		}

		protected internal override void SetAt(int index, T item)
		{
			if(index != 0)
				throw new ArgumentOutOfRangeException(nameof(index));

			entry = item;
		}

		/// <summary>
		/// Returns the slot even when count is zero; the slot then holds the default value.
		/// </summary>
		protected internal override T? EntryAt(int index)
		{
			if(index != 0)
				throw new ArgumentOutOfRangeException(nameof(index));

			return entry!;
		}

		public override void Clear() 
		{
			entry = default;
			count = 0;
		}

		public override bool Remove(T value)
		{
			// Compares with the default equality comparer, and checks count so that an empty slot
			// never matches a default value.
			if(count > 0 && System.Collections.Generic.EqualityComparer<T>.Default.Equals(entry, value)) 
			{
				entry = default;
				checked {count--;}
				return true;
			}
			return false;

		}

		public override void RemoveAt(int index)
		{
			if(index == 0) 
			{
				entry = default;
				checked {count--;}
			}
			else 
			{
				throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
	}
}
