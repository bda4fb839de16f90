namespace Jalvara.Collections.Frugals
{
	internal sealed partial class SingleObjectMap<TKey, TValue>
	{
		/// <summary>
		/// Copies this store's entry, if any, into newMap.
		/// </summary>
		public override void Promote(FrugalMapBase<TKey, TValue> newMap) 
		{
			if(key != null)
				newMap.InsertEntry(key, value!);
		}
	}
}
