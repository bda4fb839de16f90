/*
 * Subclasses complete this awaiter by calling SetResult, which stores the result, marks completion
 * and runs every continuation registered so far. Continuations registered afterwards run
 * immediately on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jalvara.Threading.Tasks;

public abstract class BaseAwaiter<T> : INotifyCompletion {
	private          List<Action> continuations = [];
	private          T            result;
	private readonly object       sync = new();

	protected BaseAwaiter() {}

	public virtual bool IsCompleted { get; private set; }

	public T GetResult() => result;

	protected void SetResult(T result) {
		List<Action>? previousContinuations = null;

		lock(sync) {
			this.result = result;
			IsCompleted = true;
			previousContinuations = new List<Action>(continuations);
			continuations.Clear();
		}

		// Continuations run outside the lock so long-running or reentrant callbacks do not hold
		// it.
		if(previousContinuations != null)
			foreach(var continuation in previousContinuations)
				continuation();
	}

	void INotifyCompletion.OnCompleted(Action continuation) {
		bool runNow = false;

		lock(sync) {
			if(IsCompleted)
				runNow = true;
			else {
				continuations.Add(continuation);
			}
		}

		if(runNow) continuation();
	}
}
