using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio.Listeners
{
	/// <summary>
	/// Listen to hierarchy events for a particular project.
	/// </summary>
	public sealed class HierarchyEventsListener : IVsHierarchyEvents, IDisposable
	{
		public event EventHandler<HierarchyEventArgs> ItemAdded;

		public event EventHandler<HierarchyEventArgs> ItemDeleted;

		public event EventHandler<HierarchyEventArgs> FilePathChanged;


		/// <summary>
		/// IVsHierarchyEvents connection cookie
		/// </summary>
		private readonly uint cookie;

		private readonly IVsHierarchy hierarchy;


		/// <summary>
		/// Create a new HierarchyEventsListener for a specific project
		/// </summary>
		///	<param name="project">Project to listen to events of</param>
		public HierarchyEventsListener(IVsProject project)
			: this(project as IVsHierarchy)
		{
		}

		/// <summary>
		/// Create a new HierarchyEventsListener for a specific project
		/// </summary>
		///	<param name="project">Project to listen to events of</param>
		public HierarchyEventsListener(IVsHierarchy project)
		{
			// Both constructors end here; a project that is not an IVsHierarchy arrives as null
			// through the 'as' cast.
			Guard.NotNull(project, nameof(project));

			// Subscribing to hierarchy events must happen on the UI thread; construction from any
			// other thread throws.
			ThreadHelper.ThrowIfNotOnUIThread(nameof(HierarchyEventsListener) + " ctor");

			hierarchy = project;

			// The cookie from this call is the one Dispose passes to UnadviseHierarchyEvents.
			hierarchy.AdviseHierarchyEvents(this, out cookie).ThrowOnFailure();
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IVsHierarchyEvents.OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
		{
			if (Interlocked.CompareExchange(ref ItemAdded, null, null) != null) {
				ItemAdded?.Invoke(this, new HierarchyEventArgs(this.hierarchy));
			}

			return VSConstants.S_OK;
		}

		int IVsHierarchyEvents.OnItemsAppended(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IVsHierarchyEvents.OnItemDeleted(uint itemid)
		{
			ItemDeleted?.Invoke(this, new HierarchyEventArgs(this.hierarchy));

			return VSConstants.S_OK;
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IVsHierarchyEvents.OnPropertyChanged(uint itemid, int propid, uint flags)
		{
			// Only VSHPROPID_SaveName is examined; every other property change returns S_OK
			// untouched.
			switch ((__VSHPROPID)propid) {
				case __VSHPROPID.VSHPROPID_SaveName: // Raised when a project get saved and/or the project file name changed...

					if (Interlocked.CompareExchange(ref FilePathChanged, null, null) != null) {
						FilePathChanged?.Invoke(this, new HierarchyEventArgs(this.hierarchy));
					}

					break;
			}

			return VSConstants.S_OK;
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IVsHierarchyEvents.OnInvalidateItems(uint itemidParent)
		{
			return VSConstants.S_OK;
		}

		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		int IVsHierarchyEvents.OnInvalidateIcon(IntPtr hicon)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Cleanup the HierarchyEvents
		/// </summary>
		[SuppressMessage("Usage", "VSTHRD010:Invoke single-threaded types on Main thread", Justification = "Race condition?")]
		public void Dispose()
		{
			// A zero cookie means there is no subscription to undo; unadvise failures are not
			// thrown from Dispose.
			if (this.cookie != 0 && this.hierarchy != null) {
				if (this.hierarchy.UnadviseHierarchyEvents(this.cookie).Failed()) {
				}
			}
		}
	}
}
