using Microsoft.Extensions.ObjectPool;
using Jalvara.Reflection;
using Jalvara.Runtime;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Jalvara;

public static class Utils
{
    /// <summary>
    /// Ticks here are 100-nanosecond TimeSpan ticks: 10,000 per millisecond and 10,000,000 per
    /// second.
    /// </summary>
    public const long TicksPerMillisecond = 10000;
    public const long TicksPerSecond = 10000000;

    private static WeakReference<FieldInfo> s_fi;

    /// <summary>
    /// Only builds that define DEBUG keep calls to this method; in other builds neither the call
    /// nor its message argument is evaluated.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void ThrowIfDebug(string message)
    {
        throw new Exception(message);
    }

    /// <summary>
    /// Name-based version 5 GUID. The same text and namespace always give the same Guid, in any
    /// process.
    /// </summary>
    public static Guid ToGuid(string text, Guid namespaceGuid)
        => GuidUtility.Create(Guard.ValidGuid(namespaceGuid), Guard.NotNullOrWhitespace(text));
    /// <summary>
    /// Uses RuntimeNamespace, so the result differs from ToGuid(text, ns) for any other namespace.
    /// </summary>
    public static Guid ToGuid(string text)
        => GuidUtility.Create(GuidUtility.RuntimeNamespace, Guard.NotNullOrWhitespace(text));

    /// <summary>
    /// Lock free, thread-safe, <see cref="Lazy{T}"/> replacement for task static empty 
    /// cache arrays and other immutable classes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static T GetReference<T>(
        ref WeakReference<T> reference, Func<T> factory) where T : class
    {
        // Not atomic. Two racing threads can each create a holder and each run the factory, so the
        // factory must tolerate running more than once.
        if (reference is null)
        {
            reference = new WeakReference<T>(null);
        }

        // The target is only weakly held. After a garbage collection the factory runs again, so
        // every value it returns must be interchangeable.
        if (!reference.TryGetTarget(out var instance) || instance is null)
        {
            instance = factory();
            reference.SetTarget(instance);
        }
        return instance;
    }

    public static ObjectPool<T> ObjectPool<T>() where T : class, new()
        => Pools.Create<T>();
    public static ObjectPool<T> ObjectPool<T>(Func<T> factory, Action<T>? onReturn = null) where T : class
        => Pools.Create<T>(factory, onReturn);

    public static bool TryParseBool(string parameter, out bool value)
    {
        // Missing input reports failure and sets value to false.
        if (parameter.IsMissing())
        {
            value = false;
            return false;
        }
        else if(bool.TryParse(parameter, out value))
        {
            return true;
        }
        else
        {
            parameter = parameter.Trim();
            // Only the first character is checked, so "1x" parses as true and "0.5" as false.
            switch (parameter[0])
            {
                case '1':
                    value = true;
                    return true;
                case '0':
                    value = false;
                    return true;
            }
            if (parameter.EqualsOrdI("yes"))
            {
                value = true;
                return true;
            }
            else if (parameter.EqualsOrdI("no"))
            {
                value = false;
                return true;
            }
            value = false;
            return false;
        }
    }

    /// <summary>
    /// Gets the underlying array if the <see cref="Memory{T}"/> wraps one, otherwise,
    /// gets a new unassociated array.
    /// This method should only be used when forcing the use of array, and creating
    /// new allocations is not an issue.
    /// </summary>
    public static T[] UnsafeGetArray<T>(ReadOnlyMemory<T> data)
    {
        // magically fetch private _object field from read only memory or arrays
        var fi = GetReference(ref s_fi, () =>
        {
            // Reads the private "_object" field of ReadOnlyMemory<T>. This depends on that
            // struct's internal layout.
            var fi = typeof(ReadOnlyMemory<T>)
                .GetField("_object", BindingFlags.NonPublic | BindingFlags.Instance);
            Debug.Assert(fi is not null);
            return fi!;
        });
        // s_fi is one static shared by every T. The cached FieldInfo may belong to another closed
        // ReadOnlyMemory type, so it is fetched again for this T.
        if (fi.DeclaringType != typeof(ReadOnlyMemory<T>))
        {
            fi = typeof(ReadOnlyMemory<T>)
                .GetField("_object", BindingFlags.NonPublic | BindingFlags.Instance)!;
            s_fi.SetTarget(fi);
        }
        var result = fi.GetValue(data);
        // The whole backing array is returned, not the slice. Its length and start may differ from
        // data, for example data.Length 4 inside a 16-element array.
        if (result is T[] array) return array;
        // not array ? copy data to new array then
        var copy = new T[data.Length];
        data.CopyTo(copy);
        return copy;
    }

    /// <summary>
    /// Returns the padding needed to reach the next multiple of alignment. Size 10 with alignment 8
    /// gives 6; size 16 gives 0.
    /// </summary>
    public static int GetRemaining(long size, int alignment)
    {
        if (size <= 0L) throw new ArgumentOutOfRangeException(nameof(size), size, null);
        if (alignment <= 0) throw new ArgumentOutOfRangeException(nameof(alignment), alignment, null);

        long mod = size % alignment;
        // mod is always below alignment, so the difference fits in an int.
        long count = mod == 0 ? 0 : checked(alignment - mod);
        return checked((int)count);
    }

    /// <summary>
    /// Fractional milliseconds of the timeout are truncated before the subtraction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static long GetRemainingMilliseconds(TimeSpan timeout, long start)
        => GetRemainingMilliseconds(checked((long)timeout.TotalMilliseconds), start);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static long GetRemainingMilliseconds(long total, long start)
    {
        return checked(total - GetElapsedMilliseconds(start));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static long GetElapsedMilliseconds(long start)
    {
        // start must be a Stopwatch.GetTimestamp value taken earlier. A start equal to or later
        // than now throws ArgumentOutOfRangeException.
        var elapsed = checked(Stopwatch.GetTimestamp() - start);
        Debug.Assert(elapsed > 0);
        if (!(elapsed > 0)) throw new ArgumentOutOfRangeException(nameof(start), (string?)null);
        return elapsed * 1000 / Stopwatch.Frequency;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    public static TimeSpan GetElapsedTime(long start)
    {
        var elapsed = checked(Stopwatch.GetTimestamp() - start);
        Debug.Assert(elapsed > 0);
        if (!(elapsed > 0)) throw new ArgumentOutOfRangeException(nameof(start), (string?)null);
        return TimeSpan.FromTicks((long)(elapsed * ((double)TicksPerSecond / Stopwatch.Frequency)));
    }

    public static class Interlocked
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("location")]
        public static T? Get<T>(ref T? location) where T : class
        {
            // Compares null with null, so nothing is ever written. The call only gives a fenced
            // read of the field.
            return System.Threading.Interlocked.CompareExchange(ref location!, default(T), default(T));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static int Get(ref int location)
        {
            // Exchanging 0 for 0 never changes the value. It only gives a fenced read.
            return System.Threading.Interlocked.CompareExchange(ref location, 0, 0);
        }
    }

    public static class OSPlatform
    {
        /// <summary>
        /// These flags are computed once, at type initialization.
        /// </summary>
        public static readonly bool IsWindows = Environment.OSVersion.Platform is
            PlatformID.Win32NT or PlatformID.Win32S or PlatformID.Win32Windows or PlatformID.WinCE;

        public static readonly bool IsLinux = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Linux);

        public static readonly bool IsOsX = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.OSX);
    }

    public static class Random
    {
        private static global::System.Random? s_random;
        private static readonly object s_lock = new();
        /// <summary>
        /// Created on first use without locking. Concurrent first calls may each create an
        /// instance, and the last one written wins.
        /// </summary>
        public static System.Random Shared => s_random ??= new ();

        // System.Random is not thread-safe, so these calls take the instance in turn.
        public static int Next() { lock (s_lock) return Shared.Next(); }
        public static int Next(int min, int max) { lock (s_lock) return Shared.Next(min, max); }
        public static int Next(int max) { lock (s_lock) return Shared.Next(max); }
        public static void NextBytes(byte[] buffer) { lock (s_lock) Shared.NextBytes(buffer); }
    }
    internal static class GuidUtility
    {
        public static Guid Create(Guid namespaceId, string name)
        {
            // Defaults to version 5, which uses SHA-1.
            return Create(namespaceId, name, 5);
        }

        public static Guid Create(Guid namespaceId, string name, int version)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Version 3 hashes with MD5 and version 5 with SHA-1, as in RFC 4122.
            if (version != 3 && version != 5)
            {
                throw new ArgumentOutOfRangeException(nameof(version), $"version must be either 3 or 5.");
            }

            // convert the name to a sequence of octets (as defined by the standard or conventions of its namespace) (step 3)
            // ASSUME: UTF-8 encoding is always appropriate
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);

            // convert the namespace UUID to network order (step 3)
            byte[] namespaceBytes = namespaceId.ToByteArray();
            // Guid.ToByteArray stores the first three fields little-endian. Swapping to network
            // order lets the hash match other RFC 4122 implementations.
            SwapByteOrder(namespaceBytes);

            // comput the has of the name space ID concatenated with the name (step 4)
            byte[] hash;
            using (HashAlgorithm algorithm = version == 3 ? (HashAlgorithm)MD5.Create() : SHA1.Create())
            {
                // we can use TransformBlock with the result of Transform final block to have one single input buffer...

                algorithm.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
                // The two calls hash the namespace bytes followed by the name bytes as one stream.
                algorithm.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = algorithm.Hash;
            }

            // most bytes from the hash are copied straight to the bytes of the new UUID (step 7)
            byte[] newGuid = new byte[16];
            // SHA-1 yields 20 bytes and MD5 yields 16. Only the first 16 are used.
            Array.Copy(hash, 0, newGuid, 0, 16);

            // set the four most significant bits (bits 12 through 15) of the
            // time_hi_and_version field to the appropriate 4-bit version number
            // from Section 4.1.3 (step 8)
            newGuid[6] = (byte)((newGuid[6] & 0x0F) | (version << 4));

            // set the two most significant bits (bits 6 and 7) of the
            // clock_seq_hi_and_reserved to zero and one, respectively (step 10)
            newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);

            // convert the resulting UUID to local byte order (step 12)
            SwapByteOrder(newGuid);
            return new Guid(newGuid);
        }

        /// <summary>
        /// The Guid class in .NET is crazy, it reverses the first 3 parts of the guid and leaves the last two as-is
        /// </summary>
        /// <param name="guid"></param>
        internal static void SwapByteOrder(byte[] guid)
        {
            // Reverses bytes 0-3, 4-5 and 6-7 and leaves bytes 8-15 unchanged. Applying it twice
            // restores the input.
            SwapBytes(guid, 0, 3);
            SwapBytes(guid, 1, 2);
            SwapBytes(guid, 4, 5);
            SwapBytes(guid, 6, 7);
        }

        private static void SwapBytes(byte[] guid, int left, int right)
        {
            byte temp = guid[left];
            guid[left] = guid[right];
            guid[right] = temp;
        }

        // from http://www.opengroup.org/dce/info/draft-leach-uuids-guids-01.txt
        // Appendix C

        /// <summary>
        /// Name string is a fully-qualified domain name
        /// </summary>
        public static readonly Guid DnsNamespace = new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8");

        /// <summary>
        /// Name string is a URL
        /// </summary>
        public static readonly Guid UrlNamespace = new Guid("6ba7b811-9dad-11d1-80b4-00c04fd430c8");

        /// <summary>
        /// Name string is an ISO OID
        /// </summary>
        public static readonly Guid IsoOidNamespace = new Guid("6ba7b812-9dad-11d1-80b4-00c04fd430c8");

        /// <summary>
        /// Changing this value changes every Guid produced by ToGuid(text).
        /// </summary>
        internal static readonly Guid RuntimeNamespace = new Guid("4f035e8a-8f2c-4e24-9241-e295178987d1");
    }
}
