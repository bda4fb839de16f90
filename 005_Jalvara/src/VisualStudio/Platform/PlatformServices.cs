using Jalvara.VisualStudio.Threading;

namespace Jalvara.VisualStudio.Platform {
    /// <summary>
    /// Services shared by the helpers. ThreadService defaults to the shell's main thread and can be
    /// replaced, for example in tests.
    /// </summary>
    public static class PlatformServices {
        private static IThreadHelper threadService;

        public static IThreadHelper ThreadService {
            get => threadService ??= new ShellThreadHelper( );
            set => threadService = value;
        }
    }
}
