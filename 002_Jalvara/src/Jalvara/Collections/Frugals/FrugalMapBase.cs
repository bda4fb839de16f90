/*
 * Declares the map store contract: InsertEntry returns Success or the kind of store needed to hold
 * one more entry, and New builds that store from the old one through Promote. SingleObjectMap
 * holds one key and one value, and it matches keys by reference, not by Equals.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Jalvara.Collections.Frugals
{
	public abstract class FrugalMapBase<TKey, TValue> where TKey : class
	{
		protected internal struct Entry
		{
			public TKey Key;
			public TValue Value;
		}

		/// <summary>
		/// Success is zero; every other value names the store the caller must switch to before
		/// retrying the insert.
		/// </summary>
		protected internal enum FrugalMapStoreState
		{
			Success = 0,
			ThreeObjectMap,
			SixObjectMap,
			Array,
			SortedArray,
			Hashtable
		}

		protected internal abstract void RemoveEntry(TKey key);

		protected internal abstract FrugalMapStoreState InsertEntry(TKey key, TValue value);

		protected internal abstract bool Search(TKey key, [NotNullWhen(returnValue: true)]out TValue? value);

		public abstract int Count { get; }

		public abstract void Promote(FrugalMapBase<TKey, TValue> newMap);

		/// <summary>
		/// Only ThreeObjectMap can be built here; any other state throws NotSupportedException.
		/// </summary>
		internal static FrugalMapBase<TKey, TValue> New(FrugalMapStoreState state, FrugalMapBase<TKey, TValue> oldStore)
		{
			var map = state switch 
			{
				FrugalMapStoreState.ThreeObjectMap => new ThreeObjectMap<TKey, TValue>(),
				_ => throw new NotSupportedException()
			};
			
			if(oldStore != null)
				map.Promote(oldStore);
			return map;
		}
	}

	internal sealed partial class ThreeObjectMap<TKey, TValue> : FrugalMapBase<TKey, TValue> where TKey : class
	{
		public override int Count => count;
	}

	internal sealed partial class SingleObjectMap<TKey, TValue> : FrugalMapBase<TKey, TValue> where TKey : class 
	{
		private TKey? key;
		private TValue? value;

		/// <summary>
		/// A null key marks the slot as empty, and the class constraint on TKey is what allows that
		/// null check.
		/// </summary>
		public override int Count => key == null ? 0 : 1;

		protected internal override void RemoveEntry(TKey key) 
		{
			if(ReferenceEquals(key, this.key)) 
			{
				this.key = default;
				this.value = default;
			}
		}
		protected internal override FrugalMapStoreState InsertEntry(TKey key, TValue value) 
		{
			// A second insert, even with the same key, does not replace the value; it asks for a
			// three-entry map instead.
			if(this.key == null) 
			{
				this.key = key;
				this.value = value;
				return FrugalMapStoreState.Success;
			}
			else 
			{
				return FrugalMapStoreState.ThreeObjectMap;
			}
		}

		protected internal override bool Search(TKey key, out TValue? value) 
		{
			if(ReferenceEquals(key, this.key)) 
			{
				value = this.value!;
				return true;
			}
			else 
			{
				value = default;
				return false;
			}
		}
	}
}
