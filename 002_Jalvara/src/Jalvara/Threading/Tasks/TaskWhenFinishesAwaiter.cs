using System.Threading;
using System.Threading.Tasks;

namespace Jalvara.Threading.Tasks;

/// <summary>
/// Completes once every task has finished, whether it ran to completion, faulted or was
/// cancelled; the result is the task array.
/// </summary>
public sealed class TaskWhenFinishesAwaiter : BaseAwaiter<Task[]> {
	public TaskWhenFinishesAwaiter(Task[] tasks) {
		// WhenAll finishes once every task has, in whatever state.
		Task.WhenAll(tasks).ContinueWith(_ => SetResult(tasks), CancellationToken.None,
			TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}

	public TaskWhenFinishesAwaiter GetAwaiter() => this;
}
