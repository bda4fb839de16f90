using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio.Hierarchy
{
	/// <summary>
	/// One item of a hierarchy: the hierarchy and the item id within it.
	/// </summary>
	public sealed class HierarchyItem
	{
		public HierarchyItem(IVsHierarchy hierarchy, uint itemId)
		{
			Hierarchy = hierarchy;
			ItemId = itemId;
		}

		public IVsHierarchy Hierarchy { get; }

		public uint ItemId { get; }

		/// <summary>
		/// Null after the last sibling.
		/// </summary>
		public HierarchyItem NextSibling => Hierarchy.GetNextSibling(ItemId, false);

		public HierarchyItem NextVisibleSibling => Hierarchy.GetNextSibling(ItemId, true);

		public IEnumerable<HierarchyItem> EnumerateChildren(bool visibleOnly, bool recurse) => Hierarchy.EnumerateChildren(ItemId, visibleOnly, recurse);
	}
}
