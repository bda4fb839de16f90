using System;

namespace Jalvara.Threading.Tasks;

/// <summary>
/// A worker was bound to a new context without being unbound from the previous one.
/// </summary>
public class InvalidThreadContextException : InvalidOperationException {
	public InvalidThreadContextException() {}
}
