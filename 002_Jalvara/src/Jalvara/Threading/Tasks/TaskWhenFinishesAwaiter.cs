using System.Threading;
using System.Threading.Tasks;

namespace Jalvara.Threading.Tasks;

/// <summary>
/// Completes once every task has finished, whether it ran to completion, faulted or was
/// cancelled; the result is the task array.
/// </summary>
public sealed class TaskWhenFinishesAwaiter : BaseAwaiter<Task[]> {
	private int remaining;

	public TaskWhenFinishesAwaiter(Task[] tasks) {
		remaining = tasks.Length;
		if(remaining == 0) {
			SetResult(tasks);
			return;
		}

		foreach(var task in tasks)
			task.ContinueWith(_ => {
				if(Interlocked.Decrement(ref remaining) == 0)
					SetResult(tasks);
			}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}

	public TaskWhenFinishesAwaiter GetAwaiter() => this;
}
