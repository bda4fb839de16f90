/*
 * Raises Unloaded or Closed when the solution reports that the watched project is about to be
 * unloaded or closed. The constructor subscribes to the static SolutionEvents. Each handler
 * matches the event's hierarchy to the given project by reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio.Listeners
{
	/// <summary>
	/// Listen to solution/project managing events.
	/// </summary>
	public sealed class ProjectEventsListener
	{
		private IVsProject project;

		/// <summary>
		/// Create an instance of the <seealso cref="ProjectEventsListener"/> class.
		/// </summary>
		/// <param name="project">Project to listen to</param>
		public ProjectEventsListener(IVsProject project)
		{
			this.project = project;
			// Register finishes synchronously, so the handlers are attached before the constructor
			// returns.
			_ = Register();
		}

		#region Register

		private Task Register()
		{
			SolutionEvents.OnBeforeUnloadProject += onBeforeUnloadProject;
			SolutionEvents.OnBeforeCloseProject += onBeforeCloseProject;
			return Task.CompletedTask;
		}

		private void onBeforeUnloadProject(object sender, LoadProjectEventArgs e)
		{
			// Only an unload of this exact project object raises Unloaded. Every other project is
			// ignored.
			if (e.RealHierarchy == project) Unloaded?.Invoke(this, EventArgs.Empty);
		}

		private void onBeforeCloseProject(object sender, CloseProjectEventArgs e)
		{
			if (e.Hierarchy == project) Closed?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region Events

		public event EventHandler? Unloaded;

		public event EventHandler? Closed;

		#endregion
	}
}
