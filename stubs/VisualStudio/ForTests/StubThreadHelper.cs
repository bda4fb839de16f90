// Stand-in for Visual Studio: the IDE's main (UI) thread and its JoinableTaskFactory. A plain
// IThreadHelper over a new JoinableTaskContext whose main thread is a dedicated thread running a
// message loop, as the IDE's UI thread does. Install it with
// PlatformServices.ThreadService = new StubThreadHelper().
// IThreadHelper is declared in Jalvara.VisualStudio, which this host stand-in doesn't reference, so
// this file is compiled by the test project (it is excluded from VisualStudio.Stubs.csproj).
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Jalvara.VisualStudio.Threading;
using Microsoft.VisualStudio.Threading;

// The stand-in owns its context (no IDE singleton exists here) and returns the awaitable unawaited.
#pragma warning disable VSSDK005, VSTHRD004

namespace Stubs.VisualStudio {
    public sealed class StubThreadHelper : IThreadHelper, IDisposable {
        private readonly BlockingCollection<(SendOrPostCallback callback, object state)> queue = new BlockingCollection<(SendOrPostCallback, object)>();

        public StubThreadHelper() {
            var mainThread = new Thread(() => {
                foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state);
            }) { IsBackground = true, Name = "Stub UI thread" };
            mainThread.Start();

            Context = new JoinableTaskContext(mainThread, new MessageLoopContext(queue));
            Factory = Context.Factory;
        }

        public JoinableTaskContext Context { get; }

        public JoinableTaskFactory Factory { get; }

        public bool CheckAccess() => Context.IsOnMainThread;

        public void RunOnUiThread(Action action) => RunOnUiThread<object>(() => { action(); return null; });

        public T RunOnUiThread<T>(Func<T> action) {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (CheckAccess()) return action();
            return Factory.Run(async () => {
                await Factory.SwitchToMainThreadAsync();
                return action();
            });
        }

        public void ThrowIfNotOnUIThread() {
            if (!CheckAccess()) throw new InvalidOperationException("Not on the main thread.");
        }

        public JoinableTaskFactory.MainThreadAwaitable SwitchToMainThreadAsync(CancellationToken cancellationToken = default)
            => Factory.SwitchToMainThreadAsync(cancellationToken);

        public JoinableTask RunAsync(Func<Task> value) => Factory.RunAsync(value ?? throw new ArgumentNullException(nameof(value)));

        public JoinableTask<T> RunAsync<T>(Func<Task<T>> value) => Factory.RunAsync(value ?? throw new ArgumentNullException(nameof(value)));

        /// <summary>Ends the main thread's message loop.</summary>
        public void Dispose() => queue.CompleteAdding();

        private sealed class MessageLoopContext : SynchronizationContext {
            private readonly BlockingCollection<(SendOrPostCallback, object)> queue;

            public MessageLoopContext(BlockingCollection<(SendOrPostCallback, object)> queue) => this.queue = queue;

            public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

            public override void Send(SendOrPostCallback d, object state) => throw new NotSupportedException();

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
