using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Interop;

namespace Jalvara.VisualStudio.Debugger
{
	public class DebugModuleCollection
	{
		/// <summary>
		/// Modules are matched by the set's default equality, so an unload must pass the same
		/// module object to remove it.
		/// </summary>
		private readonly HashSet<IDebugModule2> modules = new HashSet<IDebugModule2>();

		/// <summary>
		/// Add a module to the internal list
		/// </summary>
		public bool Add(IDebugModule2 module)
		{
			return this.modules.Add(module);
		}

		/// <summary>
		/// Get the base address of a module given its context.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public ulong GetModuleBaseAddress(IDebugCodeContext2 code)
		{
			// Modules are compared by URL with an ordinal, case-sensitive match; the first match
			// found wins.
			var url = code.GetModuleUrl();

			foreach (var module in this.modules) {
				var moduleUrl = module.GetUrlAndLoadAddress(out ulong address);

				if (string.Equals(moduleUrl, url, StringComparison.Ordinal)) {
					return address;
				}
			}

			// Also thrown when the collection is empty.
			throw new ArgumentOutOfRangeException();
		}

		/// <summary>
		/// Process a module add/remove event.
		/// </summary>
		public void Process(IDebugModuleLoadEvent2 moduleLoadEvent)
		{
			// One event type reports both load and unload, and isLoad picks the direction. Adding
			// a known module or removing an unknown one changes nothing.
			var module = moduleLoadEvent.GetModule(out string debugMessage, out bool isLoad);
			
			if (isLoad) {
				this.Add(module);
			} else {
				this.Remove(module);
			}
		}

		/// <summary>
		/// Remove a module from the internal list
		/// </summary>
		private bool Remove(IDebugModule2 module)
		{
			return this.modules.Remove(module);
		}
	}
}
