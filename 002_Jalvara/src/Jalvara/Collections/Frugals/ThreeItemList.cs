/*
 * Holds up to three items in fields filled in order. Add reports SixItemList when all three are
 * used, removals shift later items down, and the Promote methods copy another store's entries in.
 */
using System;
namespace Jalvara.Collections.Frugals
{
	internal sealed partial class ThreeItemList<T> : FrugalListBase<T>
	{
		private T? entry0, entry1, entry2;
		private int count;

		public override int Capacity => 3;

		public override int Count 
		{ 
			get => count;
			protected set 
			{
				if(value < 0 || value > 3)
					throw new ArgumentOutOfRangeException(nameof(value));
				
				count = value;
			}
		}

		protected internal override T? EntryAt(int index)
		{
			return index switch 
			{
				0 => entry0,
				1 => entry1,
				2 => entry2,
				_ => throw new ArgumentOutOfRangeException(nameof(index))
			};
		}

		protected internal override void SetAt(int index, T item)
		{
			switch(index) 
			{
				case 0: entry0 = item;
					break;
				case 1:
					entry1 = item;
					break;
				case 2:
					entry2 = item;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(index));
			}
		}

		/// <summary>
		/// Copies slot 0 even if the source is empty; in that case the default value is copied.
		/// </summary>
		public void Promote(SingleItemList<T> oldStore)
		{
			Count = oldStore.Count;
			SetAt(0, oldStore.EntryAt(0)!);
		}

		/// <summary>
		/// Copies all three slots whatever the source count is.
		/// </summary>
		public void Promote(ThreeItemList<T> oldStore)
		{
			Count = oldStore.Count;
			SetAt(0, oldStore.EntryAt(0)!);
			SetAt(1, oldStore.EntryAt(1)!);
			SetAt(2, oldStore.EntryAt(2)!);
		}

		internal override void Promote(FrugalListBase<T> oldStore)
		{
			// Copies from the highest used index down through case fall-through; for example, a
			// count of 2 copies slot 1 and then slot 0. A count above 3 throws before anything is
			// copied, and Count is set only after copying.
			switch (oldStore.Count)
			{
				case 3:
					SetAt(2, oldStore.EntryAt(2)!);
					goto case 2;
				case 2:
					SetAt(1, oldStore.EntryAt(1)!);
					goto case 1;
				case 1:
					SetAt(0, oldStore.EntryAt(0)!);
					goto case 0;
				case 0:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			Count = oldStore.Count;
		}

		public override void Clear()
		{
			entry0 = default;
			entry1 = default;
			entry2 = default;
			count = 0;
		}

		/// <summary>
		/// Stores the item at the slot given by count and then increments count. At count 3 nothing
		/// is stored, and the caller must move to a six-item store.
		/// </summary>
		protected internal override FrugalListStoreState Add(T item)
		{
			switch (count)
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
				default:
					return FrugalListStoreState.SixItemList;
			}
			checked {count++;}
			return FrugalListStoreState.Success;
		}

		/// <summary>
		/// Removes only the first matching slot within count, using the default equality comparer.
		/// </summary>
		public override bool Remove(T value)
		{
			if(count > 0 && System.Collections.Generic.EqualityComparer<T>.Default.Equals(entry0, value)) 
			{
				RemoveAt(0);
				return true;
			}
			else if (count > 1 && System.Collections.Generic.EqualityComparer<T>.Default.Equals(entry1, value)) 
			{
				RemoveAt(1);
				return true;
			}
			else if (3 == count && System.Collections.Generic.EqualityComparer<T>.Default.Equals(entry2, value)) 
			{
				RemoveAt(2);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Shifts later slots down by one, then clears entry2 and decrements count; for example, a,
		/// b, c with RemoveAt(0) becomes b, c.
		/// </summary>
		public override void RemoveAt(int index)
		{
			switch (index)
			{
				case 0:
					entry0 = entry1;
					entry1 = entry2;
					break;
				case 1:
					entry1 = entry2;
					break;
				case 2:
					// Job is already done by resetting the count at the bottom
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(index));
			}

			entry2 = default;
			checked {count--;}
		}
	}
}
