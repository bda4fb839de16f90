/*
 * Only an occupied slot can match, so an empty list returns -1.
 */
using System.Collections.Generic;

namespace Jalvara.Collections.Frugals
{
	public sealed partial class SingleItemList<T>
	{
		public override int IndexOf(T value)
			=> count > 0 && EqualityComparer<T>.Default.Equals(entry, value) ? 0 : -1;
	}
}
