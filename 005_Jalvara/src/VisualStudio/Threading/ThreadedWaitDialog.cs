using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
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
        /// Shows the wait dialog (main thread only) until the action ends; the controller's token is
        /// canceled by the dialog's Cancel button or by <paramref name="cancellationToken"/>.
        /// </summary>
        public async Task RunAsync(Func<WaitDialogController, Task> action, CancellationToken cancellationToken = default)
        {
            var factory = (IVsThreadedWaitDialogFactory)serviceProvider.GetService(typeof(SVsThreadedWaitDialogFactory));
            using (var session = factory.StartWaitDialog(null, new ThreadedWaitDialogProgressData(null, isCancelable: true)))
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(session.UserCancellationToken, cancellationToken))
            {
                var controller = new WaitDialogController(session.Progress, cancellation.Token);
                await action(controller);
            }
        }
    }
}
