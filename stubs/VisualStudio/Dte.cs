// Stand-in for Visual Studio: the IDE's automation object (EnvDTE.DTE) as the OLE service provider it
// also is. A C# class cannot implement EnvDTE.DTE (COM indexed properties), so the stand-in is a
// transparent proxy: QueryService answers the services a test puts in it, as COM pointers, and
// E_NOINTERFACE for any other; every other member throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.VisualStudio;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Stubs.VisualStudio {
    public sealed class StubDte : RealProxy, IRemotingTypeInfo {
        public StubDte() : base(typeof(EnvDTE.DTE)) { }

        /// <summary>The services, by service GUID.</summary>
        public Dictionary<Guid, object> Services { get; } = new Dictionary<Guid, object>();

        public EnvDTE.DTE Dte => (EnvDTE.DTE)GetTransparentProxy();

        string IRemotingTypeInfo.TypeName { get; set; }

        bool IRemotingTypeInfo.CanCastTo(Type fromType, object o) => fromType == typeof(EnvDTE.DTE) || fromType == typeof(IOleServiceProvider);

        public override IMessage Invoke(IMessage msg) {
            var call = (IMethodCallMessage)msg;
            if (call.MethodName != nameof(IOleServiceProvider.QueryService)) return new ReturnMessage(new NotImplementedException(call.MethodName), call);

            // QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
            var args = call.Args;
            bool found = Services.TryGetValue((Guid)args[0], out var service);
            args[2] = found ? Marshal.GetIUnknownForObject(service) : IntPtr.Zero;
            return new ReturnMessage(found ? VSConstants.S_OK : VSConstants.E_NOINTERFACE, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
