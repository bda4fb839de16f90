using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

namespace Jalvara.Threading.Tasks;

internal static class TaskResultExtensions {
	private static readonly ConcurrentDictionary<Type, PropertyInfo> s_resultProperties = new();

	/// <summary>
	/// Reads Task&lt;TResult&gt;.Result of a task known only as Task; the property is looked up
	/// once per task type.
	/// </summary>
	public static object GetResult(this Task task)
		=> s_resultProperties.GetOrAdd(task.GetType(), static t => t.GetProperty("Result")!).GetValue(task)!;
}
