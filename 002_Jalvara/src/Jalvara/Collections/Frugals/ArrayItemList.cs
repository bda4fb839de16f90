using System;

namespace Jalvara.Collections.Frugals
{
	/// <summary>
	/// The store after SixItemList: items packed at indices 0..count-1 of an array that doubles
	/// when full, so Add always succeeds.
	/// </summary>
	internal sealed class ArrayItemList<T> : FrugalListBase<T>
	{
		private const int c_minSize = 9;
		private T[] entries = new T[c_minSize];
		private int count;

		public override int Capacity => entries.Length;

		public override int Count 
		{ 
			get => count;
			protected set 
			{
				if(value < 0 || value > entries.Length)
					throw new ArgumentOutOfRangeException(nameof(value));

				count = value;
			}
		}

		/// <summary>
		/// Copies the old store's items in, keeping their order.
		/// </summary>
		internal override void Promote(FrugalListBase<T> oldStore)
		{
			var oldCount = oldStore.Count;
			if(oldCount > entries.Length)
				entries = new T[oldCount];

			for(var i = 0; i < oldCount; i++)
				entries[i] = oldStore.EntryAt(i);

			Count = oldCount;
		}

		protected internal override T EntryAt(int index)
		{
			if((uint)index >= (uint)count)
				throw new ArgumentOutOfRangeException(nameof(index));

			return entries[index];
		}

		protected internal override void SetAt(int index, T item)
		{
			if((uint)index >= (uint)count)
				throw new ArgumentOutOfRangeException(nameof(index));

			entries[index] = item;
		}

		protected internal override FrugalListStoreState Add(T item)
		{
			if(count == entries.Length)
				Array.Resize(ref entries, entries.Length * 2);

			entries[count] = item;
			checked {count++;}
			return FrugalListStoreState.Success;
		}

		public override void Clear()
		{
			Array.Clear(entries, 0, count);
			count = 0;
		}

		public override bool Remove(T value)
		{
			var index = IndexOf(value);
			if(index < 0)
				return false;

			RemoveAt(index);
			return true;
		}

		/// <summary>
		/// Later items shift down one slot, and the freed last slot is cleared.
		/// </summary>
		public override void RemoveAt(int index)
		{
			if((uint)index >= (uint)count)
				throw new ArgumentOutOfRangeException(nameof(index));

			checked {count--;}
			Array.Copy(entries, index + 1, entries, index, count - index);
			entries[count] = default!;
		}

		public override int IndexOf(T value) => Array.IndexOf(entries, value, 0, count);
	}
}
