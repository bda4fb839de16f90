// Stand-in for Visual Studio: the IDE's asynchronous service provider, managed (IAsyncServiceProvider)
// and COM (COMAsyncServiceProvider.IAsyncServiceProvider), in place of the shell's own. The managed one
// answers the services a test puts in it, null for any other; the COM one is only handed around.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Stubs.VisualStudio {
    public sealed class StubAsyncServiceProvider : IAsyncServiceProvider {
        /// <summary>The services, by service type.</summary>
        public Dictionary<Type, object> Services { get; } = new Dictionary<Type, object>();

        public Task<object> GetServiceAsync(Type serviceType) => Task.FromResult(Services.TryGetValue(serviceType, out var service) ? service : null);
    }

    public sealed class StubComAsyncServiceProvider : Microsoft.VisualStudio.Shell.Interop.COMAsyncServiceProvider.IAsyncServiceProvider {
        public IVsTask QueryServiceAsync(ref Guid guidService) => throw new NotImplementedException();
    }
}
