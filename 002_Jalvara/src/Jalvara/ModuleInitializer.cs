/*
 * The runtime calls Initialize once when this assembly's module loads, before other code in it
 * runs, and passes the assembly to ModuleInitialization.
 */
using log4net;
using Microsoft.Extensions.ObjectPool;
using Jalvara;
using Jalvara.Reflection;
using System.Runtime.CompilerServices;

namespace Jalvara
{
    internal static class ModuleInitializer
    {
        [ModuleInitializer]
        public static void Initialize() => ModuleInitialization.Initialize(typeof(ModuleInitializer).Assembly);
    }
}
