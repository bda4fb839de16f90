using System;
using System.Threading.Tasks;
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
			// The constructor only stores the project and subscribes to nothing.
			this.project = project;
		}

		#region Register

		private Task Register()
		{
			return Task.CompletedTask;
		}

		#endregion

		#region Events

		public event EventHandler? Unloaded;

		public event EventHandler? Closed;

		#endregion
	}
}
