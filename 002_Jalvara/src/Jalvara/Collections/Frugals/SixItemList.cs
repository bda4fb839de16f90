/*
 * Holds up to six items in separate fields, filled in order so that slots 0 through count-1 are in
 * use. Add writes into the next free slot and reports Array when all six are taken. Removals shift
 * later slots down so the used slots stay contiguous. Promote copies the first entries of another
 * store in.
 */
using System;
using System.Collections.Generic;

namespace Jalvara.Collections.Frugals
{
	internal sealed partial class SixItemList<T> : FrugalListBase<T>
	{
		/// <summary>
		/// Upper bound for count, and the value Capacity reports.
		/// </summary>
		private const int c_size = 6;
		private int count;
		private T? entry0, entry1, entry2, entry3, entry4, entry5;

		public sealed override int Capacity => c_size;

		public override int Count 
		{ 
			get => count;
			protected set 
			{
				if(value < 0 || value > c_size) {
					throw new ArgumentOutOfRangeException();
				}
				count = value;
			}
		}

		public override void Clear() 
		{
			entry0 = default;
			entry1 = default;
			entry2 = default;
			entry3 = default;
			entry4 = default;
			entry5 = default;
			count = 0;
		}

		/// <summary>
		/// Applies the same range check as the Count setter, for use inside Promote.
		/// </summary>
		private void setCount(int value) 
		{
			if(value < 0 || value > c_size)
				throw new ArgumentOutOfRangeException(nameof(value));
			
			count = value;
		}

		internal override void Promote(FrugalListBase<T> store)
		{
			var newCount = store.Count;

			// A larger source cannot fit. This check runs before count is changed, so a failed
			// promotion leaves this store as it was.
			if(newCount > c_size)
				throw new ArgumentException(nameof(store));

			// Count is set before entries are copied. Each case copies exactly the first newCount
			// entries, so for a five-entry source slot 5 is left untouched.
			setCount(newCount);
			switch(newCount) 
			{
				case 6: 
					SetAt(0, store.EntryAt(0));
					SetAt(1, store.EntryAt(1));
					SetAt(2, store.EntryAt(2));
					SetAt(3, store.EntryAt(3));
					SetAt(4, store.EntryAt(4));
					SetAt(5, store.EntryAt(5));
					break;
				case 5: 
					SetAt(0, store.EntryAt(0));
					SetAt(1, store.EntryAt(1));
					SetAt(2, store.EntryAt(2));
					SetAt(3, store.EntryAt(3));
					SetAt(4, store.EntryAt(4));
					break;

				case 4: 
					SetAt(0, store.EntryAt(0));
					SetAt(1, store.EntryAt(1));
					SetAt(2, store.EntryAt(2));
					SetAt(3, store.EntryAt(3));
					break;

				case 3: 
					SetAt(0, store.EntryAt(0));
					SetAt(1, store.EntryAt(1));
					SetAt(2, store.EntryAt(2));
					break;

				case 2: 
					SetAt(0, store.EntryAt(0));
					SetAt(1, store.EntryAt(1));
					break;

				case 1: 
					SetAt(0, store.EntryAt(0));
					break;

				case 0:
					break;

				// setCount has already rejected every count outside 0 to 6, so this branch is not
				// reached.
				default:
					throw new ArgumentOutOfRangeException(nameof(store));
			}
		}

		/// <summary>
		/// Reads any of the six fields regardless of count; only the index range decides whether it
		/// throws.
		/// </summary>
		protected internal override T? EntryAt(int index)
		{
			return index switch 
			{
				0 => entry0,
				1 => entry1,
				2 => entry2,
				3 => entry3,
				4 => entry4,
				5 => entry5,
				_ => throw new ArgumentOutOfRangeException(nameof(index))
			};
		}

		protected internal override void SetAt(int index, T value)
		{
			switch(index) 
			{
				case 0: 
					entry0 = value;
					break;
				case 1: 
					entry1 = value;
					break;
				case 2: 
					entry2 = value;
					break;
				case 3: 
					entry3 = value;
					break;
				case 4: 
					entry4 = value;
					break;
				case 5:
					entry5 = value;
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
		/// <summary>
		/// Writes the item into the slot at position count. For example, with count 2 the item goes
		/// to entry2 and count becomes 3. At count 6 nothing is stored, and Array tells the caller
		/// to move to a larger store.
		/// </summary>
		protected internal override FrugalListStoreState Add(T item)
		{
			switch(count) 
			{
				case 0:
					entry0 = item;
					break;
				case 1:
					entry1 = item;
					break;
				case 2:
					entry2 = item;
					break;
				case 3:
					entry3 = item;
					break;
				case 4:
					entry4 = item;
					break;
				case 5:
					entry5 = item;
					break;
				default: 
					return FrugalListStoreState.Array;
			}
			checked {count++;}
			return FrugalListStoreState.Success;
		}

		/// <summary>
		/// Checks slots in index order and removes only the first match. Each count test stops
		/// unused slots, which may hold default, from matching.
		/// </summary>
		public override bool Remove(T value)
		{
			if(count > 0 && EqualityComparer<T>.Default.Equals(entry0, value)) 
			{
				RemoveAt(0);
				return true;
			}
			else if (count > 1 && EqualityComparer<T>.Default.Equals(entry1, value)) 
			{
				RemoveAt(1);
				return true;
			}
			else if (count > 2 && EqualityComparer<T>.Default.Equals(entry2, value)) 
			{
				RemoveAt(2);
				return true;
			}
			else if (count > 3 && EqualityComparer<T>.Default.Equals(entry3, value)) 
			{
				RemoveAt(3);
				return true;
			}
			else if (count > 4 && EqualityComparer<T>.Default.Equals(entry4, value)) 
			{
				RemoveAt(4);
				return true;
			}
			else if (c_size == count && EqualityComparer<T>.Default.Equals(entry5, value)) 
			{
				RemoveAt(5);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Shifts every slot after index down by one, then clears entry5 and decrements count. For
		/// example, with a, b, c, d, RemoveAt(1) leaves a, c, d and count 3. The index is only
		/// range-checked against 0 to 5.
		/// </summary>
		public override void RemoveAt(int index)
		{
			switch (index)
			{
				case 0:
					entry0 = entry1;
					entry1 = entry2;
					entry2 = entry3;
					entry3 = entry4;
					entry4 = entry5;
					break;
				case 1:
					entry1 = entry2;
					entry2 = entry3;
					entry3 = entry4;
					entry4 = entry5;
					break;
				case 2:
					entry2 = entry3;
					entry3 = entry4;
					entry4 = entry5;
					break;
				case 3:
					entry3 = entry4;
					entry4 = entry5;
					break;
				case 4:
					entry4 = entry5;
					break;
				case 5:
					// Our job is already done by resetting the count at the bottom
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(index));
			}

			// After every shift the top slot is emptied, so the vacated position holds default.
			entry5 = default;
			checked {count--;}
		}
	}
}
