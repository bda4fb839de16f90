namespace Jalvara.VisualStudio.Threading
{
    public class WaitDialogController
    {
        public string Message
        {
            get;
            private set;
        }

        public System.Threading.CancellationToken CancellationToken
        {
            get;
        }

        /// <summary>
        /// Each step overwrites the previous message.
        /// </summary>
        public void Step(string v) => this.Message = v;
    }
}
