// Stand-in for Visual Studio: a plain in-memory project hierarchy (IVsHierarchy) and its browse
// objects, in place of the IDE's project system. Items answer the parent/child/sibling, name and
// browse-object properties; hierarchy event sinks are kept so a test can raise their events.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Stubs.VisualStudio {
    public class StubHierarchy : IVsHierarchy {
        private sealed class Item {
            public uint Id;
            public Item Parent;
            public string Name;
            public bool Visible;
            public readonly List<Item> Children = new List<Item>();
        }

        private readonly Dictionary<uint, Item> items = new Dictionary<uint, Item>();
        private readonly SinkTable<IVsHierarchyEvents> sinks = new SinkTable<IVsHierarchyEvents>();
        private uint nextId = 1;

        public StubHierarchy(string name = "Project") {
            items[VSConstants.VSITEMID_ROOT] = new Item { Id = VSConstants.VSITEMID_ROOT, Name = name, Visible = true };
        }

        /// <summary>Adds an item as the last child of <paramref name="parentId"/> and returns its id.</summary>
        public uint Add(uint parentId, string name, bool visible = true) {
            var parent = items[parentId];
            var item = new Item { Id = nextId++, Parent = parent, Name = name, Visible = visible };
            parent.Children.Add(item);
            items[item.Id] = item;
            return item.Id;
        }

        /// <summary>The sinks currently advised through AdviseHierarchyEvents.</summary>
        public IReadOnlyCollection<IVsHierarchyEvents> EventSinks => sinks.Values;

        /// <summary>
        /// Only the name, parent, child, sibling and browse-object properties are answered here;
        /// any other property, including ones a real project answers such as VSHPROPID_Caption,
        /// gives DISP_E_MEMBERNOTFOUND.
        /// </summary>
        public int GetProperty(uint itemid, int propid, out object pvar) {
            pvar = null;
            if (!items.TryGetValue(itemid, out var item)) return VSConstants.E_INVALIDARG;

            switch ((__VSHPROPID)propid) {
                case __VSHPROPID.VSHPROPID_Name: pvar = item.Name; break;
                case __VSHPROPID.VSHPROPID_Parent: pvar = Box(item.Parent); break;
                case __VSHPROPID.VSHPROPID_FirstChild: pvar = Box(item.Children.FirstOrDefault()); break;
                case __VSHPROPID.VSHPROPID_FirstVisibleChild: pvar = Box(item.Children.FirstOrDefault(x => x.Visible)); break;
                case __VSHPROPID.VSHPROPID_NextSibling: pvar = Box(NextSibling(item, false)); break;
                case __VSHPROPID.VSHPROPID_NextVisibleSibling: pvar = Box(NextSibling(item, true)); break;
                case __VSHPROPID.VSHPROPID_BrowseObject: pvar = new StubBrowseObject(this, itemid); break;
                default: return VSConstants.DISP_E_MEMBERNOTFOUND;
            }
            return VSConstants.S_OK;
        }

        private static Item NextSibling(Item item, bool visibleOnly) {
            if (item.Parent == null) return null;
            var siblings = item.Parent.Children;
            return siblings.Skip(siblings.IndexOf(item) + 1).FirstOrDefault(x => !visibleOnly || x.Visible);
        }

        // The IDE hands item ids back as VT_I4.
        private static object Box(Item item) => unchecked((int)(item?.Id ?? VSConstants.VSITEMID_NIL));

        public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie) => sinks.Advise(pEventSink, out pdwCookie);

        public int UnadviseHierarchyEvents(uint dwCookie) => sinks.Unadvise(dwCookie);

        /// <summary>
        /// Every GUID property gives Guid.Empty and E_NOTIMPL in this stub, including
        /// VSHPROPID_TypeGuid, which a real project answers.
        /// </summary>
        public int GetGuidProperty(uint itemid, int propid, out Guid pguid) {
            pguid = Guid.Empty;
            return VSConstants.E_NOTIMPL;
        }

        public int SetGuidProperty(uint itemid, int propid, ref Guid rguid) => VSConstants.E_NOTIMPL;
        public int SetProperty(uint itemid, int propid, object var) => VSConstants.E_NOTIMPL;

        public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested) {
            ppHierarchyNested = IntPtr.Zero;
            pitemidNested = VSConstants.VSITEMID_NIL;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Every item gives null and E_NOTIMPL here, where a real project gives each item a
        /// canonical name, such as a file's full path.
        /// </summary>
        public int GetCanonicalName(uint itemid, out string pbstrName) {
            pbstrName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int ParseCanonicalName(string pszName, out uint pitemid) {
            pitemid = VSConstants.VSITEMID_NIL;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The hierarchy has no site here, so this gives null and E_NOTIMPL, unlike a hierarchy
        /// loaded in the IDE, which is sited with a service provider.
        /// </summary>
        public int GetSite(out IOleServiceProvider ppSP) {
            ppSP = null;
            return VSConstants.E_NOTIMPL;
        }

        public int SetSite(IOleServiceProvider psp) => VSConstants.E_NOTIMPL;

        public int QueryClose(out int pfCanClose) {
            pfCanClose = 1;
            return VSConstants.S_OK;
        }

        public int Close() => VSConstants.S_OK;
        public int Unused0() => VSConstants.E_NOTIMPL;
        public int Unused1() => VSConstants.E_NOTIMPL;
        public int Unused2() => VSConstants.E_NOTIMPL;
        public int Unused3() => VSConstants.E_NOTIMPL;
        public int Unused4() => VSConstants.E_NOTIMPL;
    }

    /// <summary>Browse object of one hierarchy item: names the item it belongs to.</summary>
    public sealed class StubBrowseObject : IVsBrowseObject {
        private readonly IVsHierarchy hierarchy;
        private readonly uint itemId;

        public StubBrowseObject(IVsHierarchy hierarchy, uint itemId) {
            this.hierarchy = hierarchy;
            this.itemId = itemId;
        }

        public int GetProjectItem(out IVsHierarchy pHier, out uint pItemid) {
            pHier = hierarchy;
            pItemid = itemId;
            return VSConstants.S_OK;
        }
    }
}
