/*
 * Provides a TaskCompletionSource with no real result: completing it stores a default VoidResult,
 * so its Task is Task<VoidResult>.
 */
using Jalvara.Runtime.Core;

#nullable enable
namespace System.Threading.Tasks
{
    public class TaskCompletionSource : TaskCompletionSource<VoidResult>
    {
        public void SetCompleted() => base.SetResult(default);
        public bool TrySetCompleted() => base.TrySetResult(default);
    }
}
