using System.Threading;
using System.Timers;

namespace Jalvara.Threading.Tasks;

/// <summary>
/// Provides a token that can cancel when a timeout is reached.
/// </summary>
public readonly struct TimeoutCancellationToken {
	private readonly CancellationToken cancellation;

	/// <summary>
	/// Gets the timer.
	/// </summary>
	public System.Timers.Timer Timer { get; }

	/// <summary>
	/// Gets the cancellation token.
	/// </summary>
	public CancellationToken CancellationToken => cancellation;

	/// <summary>
	/// Initializes a new instance.
	/// </summary>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <param name="timer">The timer.</param>
	public TimeoutCancellationToken(CancellationToken cancellationToken, System.Timers.Timer timer) {
		cancellation = cancellationToken;
		Timer        = timer;
	}

	/// <summary>
	/// Stops the timer.
	/// </summary>
	public void Stop() {
		Timer.Stop();
	}

	/// <summary>
	/// Lets this value be passed wherever a CancellationToken is expected. The conversion drops the
	/// timer, so Stop must be called on this struct rather than on the token.
	/// </summary>
	public static implicit operator CancellationToken(TimeoutCancellationToken tct) => tct.cancellation;
}
