/*
 * Holds the Unix and Windows epochs in UTC as DateTime and DateTimeOffset values. Helpers return
 * the time elapsed from an epoch to a given time, converting that time to UTC first.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;

namespace Jalvara
{
	[DebuggerStepThrough]
	public static class Epoch
	{
		public static class Unix
		{
			public static readonly DateTimeOffset DateTimeOffset = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
			public static readonly DateTime DateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			/// <summary>
			/// Casting the UTC DateTime to DateTimeOffset gives a zero offset, so the difference is
			/// measured between UTC instants. Times before the epoch give negative values.
			/// </summary>
			[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
			public static double TotalSeconds(DateTime dt)
				=> ((DateTimeOffset)dt.ToUniversalTime() - DateTimeOffset).TotalSeconds;

			[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
			public static double TotalNanoSeconds(DateTime dt) 
			{
				// A tick is 100 ns, so this factor is 100. For example, a time one second after
				// the epoch is 10,000,000 ticks, which gives 1,000,000,000 ns.
				const double c = 1000000000.0 / TimeSpan.TicksPerSecond;
				// dt is converted to UTC first, as TotalSeconds does.
				var t = checked(dt.ToUniversalTime().Ticks - DateTime.Ticks);
				return t * c;
			}

			[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
			public static double TotalSeconds(DateTimeOffset dt)
				=> (dt.ToUniversalTime() - DateTimeOffset).TotalSeconds;
		}

		[DebuggerStepThrough]
		public static class Windows
		{
			public static readonly DateTimeOffset DateTimeOffset = new DateTimeOffset(1601, 1, 1, 0, 0, 0, TimeSpan.Zero);
			public static readonly DateTime DateTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
			public static double TotalSeconds(DateTime dt)
				=> ((DateTimeOffset)dt.ToUniversalTime() - DateTimeOffset).TotalSeconds;

			[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
			public static double TotalSeconds(DateTimeOffset dt)
				=> (dt.ToUniversalTime() - DateTimeOffset).TotalSeconds;
		}
	}
}
