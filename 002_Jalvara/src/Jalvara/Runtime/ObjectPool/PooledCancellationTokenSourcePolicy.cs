using System.Threading;
using Microsoft.Extensions.ObjectPool;

namespace Jalvara.Runtime.ObjectPool
{
    /// <summary>
    /// A cancelled source cannot be reset on netstandard2.0, so it is disposed and not kept.
    /// </summary>
    public class PooledCancellationTokenSourcePolicy : PooledObjectPolicy<CancellationTokenSource>
    {
        public override CancellationTokenSource Create() => new CancellationTokenSource();

        public override bool Return(CancellationTokenSource obj)
        {
            if (obj.IsCancellationRequested)
            {
                obj.Dispose();
                return false;
            }
            return true;
        }
    }
}
