using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio.Threading
{
    public class ThreadedWaitDialog
    {
        private readonly IServiceProvider serviceProvider;

        public ThreadedWaitDialog(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Overload for actions that ignore the controller.
        /// </summary>
        public Task RunAsync(Func<Task> action, CancellationToken cancellationToken = default) => RunAsync(_ => action(), cancellationToken);

        /// <summary>
        /// The action runs on the caller's context with a fresh controller for each call.
        /// </summary>
        public async Task RunAsync(Func<WaitDialogController, Task> action, CancellationToken cancellationToken = default)
        {
            var controller = new WaitDialogController();
            await action(controller);
        }
    }
}
