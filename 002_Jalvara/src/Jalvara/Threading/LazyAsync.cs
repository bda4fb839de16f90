using System;
using System.Threading.Tasks;

namespace Jalvara.Threading;

/// <summary>
/// Lazily creates a task for a value or factory; a factory is started through Task.Factory on first
/// Value access, and Unwrap flattens async results.
/// </summary>
public class LazyAsync<T> : Lazy<Task<T>> {
	public LazyAsync(T value)
		: base(
			() =>
				TaskEx.FromResult(value)) {}

	public LazyAsync(Func<T> taskFactory)
		: base(
			() =>
				Task.Factory.StartNew(taskFactory)
		) {}

	public LazyAsync(Func<Task<T>> taskFactory)
		: base(
			() =>
				Task.Factory.StartNew(() => taskFactory())
					.Unwrap()) {}
}
