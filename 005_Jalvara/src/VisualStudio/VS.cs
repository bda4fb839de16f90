/*
 * Holds small helpers for Visual Studio interop. They convert boxed COM property values to
 * numbers, flags and pointers, run a function on the UI thread, and look up localized strings. The
 * ResourceManager for each type is cached in a WeakDictionary under a lock.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

using Microsoft.VisualStudio.Threading;

using Jalvara.Collections;

namespace Jalvara.VisualStudio
{
    internal static class VS
    {
        private static WeakDictionary<Type, ResourceManager> resourceManagers;

        static VS() => resourceManagers = new WeakDictionary<Type, ResourceManager>();

        /// <summary>
        /// In the default unchecked context, signed and wider values are reinterpreted or
        /// truncated, e.g. -1 gives 4294967295. Enums go through Convert.ToUInt32, which throws
        /// OverflowException for negative values. Any other type, including null, gives 0.
        /// </summary>
        internal static uint UnboxAsUInt32(object var) => var switch
        {
            short v => (uint)v,
            int v => (uint)v,
            long v => (uint)v,
            ushort v => v,
            uint v => v,
            ulong v => (uint)v,
            IntPtr v => (uint)v.ToInt32(),
            Enum v => Convert.ToUInt32(var, CultureInfo.InvariantCulture),
            _ => 0,
        };

        internal static T UnboxAs<T>(object value) => (T)value;

        internal static bool UnboxAsBool(object value) => (bool)value;

        /// <summary>
        /// Any other type, including null, yields IntPtr.Zero. In a 32-bit process, a long that
        /// doesn't fit makes the IntPtr constructor throw OverflowException.
        /// </summary>
        internal static IntPtr UnboxAsIntPtr(object potentialIntPtr) => potentialIntPtr switch
        {
            int o => new IntPtr(o),
            long o => new IntPtr(o),
            IntPtr o => o,
            _ => IntPtr.Zero,
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static T Run<T>(Func<T> value)
        {
            if (Platform.PlatformServices.ThreadService.CheckAccess())
                return value();

            return Platform.PlatformServices.ThreadService.RunOnUiThread(value);
        }

        internal static string GetLocalizedString(Type resType, string displayNameId)
        {
            ResourceManager resourceManager;

            // The lock covers both the lookup and the insert, so concurrent first calls for one
            // type create a single manager.
            lock (resourceManagers)
            {
                if (!resourceManagers.TryGetValue(resType, out resourceManager))
                {
                    resourceManager = new ResourceManager(resType);
                    resourceManagers.Add(resType, resourceManager);
                }
            }

            return resourceManager.GetString(displayNameId, CultureInfo.CurrentUICulture);
        }
    }
}
