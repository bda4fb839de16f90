using System;
using System.Diagnostics;
using System.Threading;

namespace Jalvara.IO
{
    /// <summary>
    /// Workaround for <see cref="Stopwatch"/> that allocates only on methods that use it.
    /// </summary>
    internal struct MiniStopwatch
    {
        // ReSharper disable once InconsistentNaming
        private readonly Stopwatch sw;
        /// <summary>
        /// Stored in whole milliseconds.
        /// </summary>
        private readonly int lockTimeout;

        /// <summary>
        /// Setting this keeps timeouts active while a debugger is attached.
        /// </summary>
        internal static bool DebugTimeout;

        /// <summary>
        /// Constructs a new stopwatch.
        /// </summary>
        public MiniStopwatch(double lockTimeout)
        {
            // checked truncation turns 1500.7 into 1500, and NaN or values outside int range throw
            // OverflowException. A value such as 0.5 still enables timing below, but with a 0 ms
            // budget.
            this.lockTimeout = checked( (int)lockTimeout );
            // Timing is off for non-positive timeouts and, unless DebugTimeout is set, under a
            // debugger, so breakpoints do not trip lock timeouts.
            this.sw = lockTimeout > 0 && ( !Debugger.IsAttached || DebugTimeout )
                ? new Stopwatch()
                : null;
        }

        /// <summary>
        /// Constructs a new stopwatch.
        /// </summary>
        public MiniStopwatch(int lockTimeout)
        {
            this.lockTimeout = lockTimeout;
            this.sw = lockTimeout > 0 && ( !Debugger.IsAttached || DebugTimeout )
                ? new Stopwatch()
                : null;
        }

        /// <summary>
        /// Start or resumes measuring elapsed time for an interval.
        /// </summary>
        public void Start() => this.sw?.Start();
        /// <summary>
        /// Stops measuring elapsed time for an interval.
        /// </summary>
        public void Stop() => this.sw?.Stop();

        /// <summary>
        /// Time milliseconds elapsed
        /// </summary>
        public double ElapsedMilliseconds => this.sw?.ElapsedMilliseconds ?? 0;

        /// <summary>
        /// The remaining milliseconds, or -1 if the stopwatch is not enabled.
        /// </summary>
        public int RemainingMilliseconds
        {
            get
            {
                if( this.sw != null )
                {
                    // For example, a timeout of 5000 with 1200 ms elapsed leaves 3800, and
                    // overruns clamp to 0. Until Start is called, elapsed stays 0.
                    int ms = checked( (int)( this.lockTimeout - this.sw.ElapsedMilliseconds ) );
                    return Math.Max( 0, ms );
                }

                // -1 equals Timeout.Infinite, so Monitor.TryEnter given this value waits without
                // limit.
                return -1;
            }
        }

        public int Counter
        {
            get
            {
                int ms = this.RemainingMilliseconds;
                // Throws once the budget is used up, while a disabled stopwatch returns -1
                // instead.
                if( this.IsEnabled && ms <= 0 ) throw new TimeoutException();
                return ms;
            }
        }

        public bool IsEnabled => this.sw != null;

        public static implicit operator TimeSpan(MiniStopwatch stopwatch)
            => stopwatch.sw is null ? Timeout.InfiniteTimeSpan : TimeSpan.FromMilliseconds( stopwatch.Counter );
    }
}
