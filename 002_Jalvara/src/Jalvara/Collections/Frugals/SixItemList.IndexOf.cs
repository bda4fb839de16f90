using System.Collections.Generic;

namespace Jalvara.Collections.Frugals
{
	internal sealed partial class SixItemList<T>
	{
		/// <summary>
		/// Index of the first match below count, or -1.
		/// </summary>
		public override int IndexOf(T value)
		{
			for(var i = 0; i < count; i++)
			{
				if(EqualityComparer<T>.Default.Equals(EntryAt(i), value))
					return i;
			}
			return -1;
		}
	}
}
