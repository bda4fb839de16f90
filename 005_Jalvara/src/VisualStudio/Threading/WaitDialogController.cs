/*
 * Carries a wait dialog's progress sink and cancellation token to the running work. Step stores
 * the message for readers of Message and reports it to the dialog as cancelable progress. The
 * constructor is internal, so only code in this assembly can create one.
 */
using System;
using Microsoft.VisualStudio.Shell;

namespace Jalvara.VisualStudio.Threading
{
    public class WaitDialogController
    {
        private readonly IProgress<ThreadedWaitDialogProgressData> progress;

        internal WaitDialogController(IProgress<ThreadedWaitDialogProgressData> progress, System.Threading.CancellationToken cancellationToken)
        {
            this.progress = progress;
            CancellationToken = cancellationToken;
        }

        public string Message
        {
            get;
            private set;
        }

        public System.Threading.CancellationToken CancellationToken
        {
            get;
        }

        public void Step(string message)
        {
            this.Message = message;
            progress.Report(new ThreadedWaitDialogProgressData(null, message, null, isCancelable: true));
        }
    }
}
