/*
 * Extension methods that walk an IVsHierarchy through item-id properties: first child, next
 * sibling, and their visible-only variants. GetFirstChild and GetNextSibling share one shape. Each
 * reads the property, turns the boxed id into a uint with GetItemId, maps VSITEMID_NIL to null,
 * and otherwise builds a HierarchyItem through GetItem. EnumerateChildren and EnumerateSiblings
 * are lazy, so no hierarchy call happens until the caller advances. A failed property read throws
 * through ThrowOnFailure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio.Hierarchy
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public static class HierarchyExtensions
	{
		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		public static IEnumerable<HierarchyItem> EnumerateChildren(this IVsHierarchy hierarchy, uint itemid, bool visibleOnly = true, bool recurse = false)
		{
			// Each child is yielded before its descendants, giving a depth-first, pre-order walk.
			HierarchyItem child = hierarchy.GetFirstChild(itemid, visibleOnly);

			while (child != null) {
				yield return child;

				if (recurse) {
					foreach (HierarchyItem descendant in child.EnumerateChildren(visibleOnly, true)) {
						yield return descendant;
					}
				}

				// The sibling step uses the same visibility rule as the first-child lookup.
				child = visibleOnly ? child.NextVisibleSibling : child.NextSibling;
			}
		}

		public static HierarchyItem GetFirstChild(this IVsHierarchy hierarchy, uint itemid, bool visibleOnly = true)
		{
			int propertyId = visibleOnly ? (int)__VSHPROPID.VSHPROPID_FirstVisibleChild : (int)__VSHPROPID.VSHPROPID_FirstChild;

			hierarchy.GetProperty(itemid, propertyId, out object pvar).ThrowOnFailure();

			uint childId = GetItemId(pvar);

			// Example: a boxed int -1 becomes 0xFFFFFFFF, which is VSITEMID_NIL, so the item has
			// no child and the method returns null.
			if (childId == VSConstants.VSITEMID_NIL) {
				return null;
			}

			return hierarchy.GetItem(childId);
		}

		public static HierarchyItem GetNextSibling(this IVsHierarchy hierarchy, uint itemid, bool visibleOnly = true)
		{
			int propertyId = visibleOnly ? (int)__VSHPROPID.VSHPROPID_NextVisibleSibling : (int)__VSHPROPID.VSHPROPID_NextSibling;

			hierarchy.GetProperty(itemid, propertyId, out object pvar).ThrowOnFailure();

			uint siblingId = GetItemId(pvar);

			if (siblingId == VSConstants.VSITEMID_NIL) {
				return null;
			}

			return hierarchy.GetItem(siblingId);
		}

		public static IEnumerable<HierarchyItem> EnumerateSiblings(this IVsHierarchy hierarchy, uint itemid, bool visibleOnly = true)
		{
			// Starts after itemid, so the item itself is not yielded.
			HierarchyItem sibling = hierarchy.GetNextSibling(itemid, visibleOnly);

			while (sibling != null) {
				yield return sibling;

				sibling = visibleOnly ? sibling.NextVisibleSibling : sibling.NextSibling;
			}
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		public static HierarchyItem GetItem(this IVsHierarchy hierarchy, uint itemid)
		{
			hierarchy.GetProperty(itemid, (int)__VSHPROPID.VSHPROPID_BrowseObject, out object pvar).ThrowOnFailure();

			// The item is built from the hierarchy and id that the browse object reports. These
			// can be a nested hierarchy rather than the one that was queried.
			if (pvar is IVsBrowseObject browseObject) {
				browseObject.GetProjectItem(out IVsHierarchy nestedHierarchy, out uint nestedItemId).ThrowOnFailure();

				return new HierarchyItem(nestedHierarchy, nestedItemId);
			}

			// Thrown when the item has no IVsBrowseObject, including when the property is null.
			throw new NotSupportedException();
		}



		/// <summary>
		/// The property comes back as whichever boxed integer type the hierarchy chose. Any other
		/// type throws.
		/// </summary>
		private static uint GetItemId(object pvar)
		{
			if (pvar is int intId) return (uint)intId;
			if (pvar is uint uintId) return uintId;
			if (pvar is IntPtr intPtrId) return (uint)intPtrId.ToInt32();
			if (pvar is UIntPtr uintPtrId) return uintPtrId.ToUInt32();

			throw new InvalidOperationException();
		}
	}
}
