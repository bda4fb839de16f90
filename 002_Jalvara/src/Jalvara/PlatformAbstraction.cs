/*
 * Provides a lazily created, process-wide IPlatformAbstraction whose IsWin32 reads the OS version;
 * the Instance setter lets another implementation take its place.
 */
using System;

namespace Jalvara
{
    internal class PlatformAbstraction : IPlatformAbstraction
    {
        private static IPlatformAbstraction? instance;

        internal static IPlatformAbstraction Instance
        {
            get => instance ?? (instance = new PlatformAbstraction());
            set => instance = value;
        }

        private PlatformAbstraction()
        {

        }

        public bool IsWin32
        {
            get => Environment.OSVersion.IsWin32();
        }
    }
}
