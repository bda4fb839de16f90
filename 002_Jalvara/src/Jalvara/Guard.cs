/*
 * Validates arguments and state by throwing standard exceptions, and where a method has a return
 * type it hands the checked value back so a check can be written inline. Many overloads take a
 * CallerArgumentExpression parameter, so the caller's own expression becomes the reported
 * parameter name. The checks build on each other: the class-constrained NotNull<T> underlies the
 * reference checks, and the string, path, URI, mail, GUID and file checks first pass through
 * NotNullOrWhitespace or NotNullOrEmpty. The Lock methods hand their work to LockUtils. The nested
 * Assert and Debug classes hold checks that run only in DEBUG builds, apart from Debug.IsInRange.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Debug = System.Diagnostics.Debug;
using log4net;
using Microsoft.Extensions.Primitives;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Jalvara.Diagnostics;
using Jalvara.IO;

namespace Jalvara
{
    /// <summary>
    /// Marked step-through, so the debugger does not step into these checks and a throw appears to
    /// come from the caller's line.
    /// </summary>
    [DebuggerStepThrough]
    public static class Guard
    {

        /// <summary>
        /// Extension that disposes and swallows any exception, logging it only when a logger is
        /// given; a failing Dispose never reaches the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void SafeDispose<T>(this T disposable, ILog? logger = null) 
            where T : IDisposable
        {
            // When T is a value type the null test always passes and Dispose is called on the
            // value.
            try
            {
                if (disposable != null)
                    disposable.Dispose();
            }
            catch (Exception ex)
            {
                if (logger != null)
                    logger.Error("Error while disposing object of type '" + typeof(T).FullName + "'", ex);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static string NotNullOrWhitespace(string? arg, string? message = null, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // Whitespace-only input such as "  " fails here as well as null and "", and every case
            // is reported as ArgumentNullException, not ArgumentException.
            if (string.IsNullOrWhiteSpace(arg) || arg.Length == 0)
                throw new ArgumentNullException(argName, message);

            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNullOrWhitespace(StringSegment arg, string argName)
        {
            // A StringSegment is a struct, so this delegates the null and whitespace test to the
            // IsNullOrWhitespace extension on it.
            if (arg.IsNullOrWhitespace())
            {
                throw new ArgumentNullException(argName);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ValidPath(string? arg, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // Null and "" are rejected here with ArgumentNullException before PathUtils sees them;
            // whitespace-only strings go on to PathUtils.
            NotNullOrEmpty(arg, argName);
            if (!PathUtils.IsValidPath(arg))
                throw new ArgumentException(null, argName);

            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ReadOnlySpan<T> NotEmpty<T>(ReadOnlySpan<T> arg, string? message = null, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // A default span has length 0, so it is rejected the same way as an empty one.
            if (arg.Length == 0)
                throw new ArgumentException(message, argName);
            return arg;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ReadOnlyMemory<T> NotEmpty<T>(ReadOnlyMemory<T> arg, string? message = null, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // Same rule as the span overload: an empty or default memory throws ArgumentException.
            if (arg.Length == 0)
                throw new ArgumentException(message, argName);
            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<T> NotNullOrEmpty<T>(IEnumerable<T>? arg, string? message = null, [CallerArgumentExpression("arg")] string? argName = null)
        {
            NotNull(arg, argName);
            // Any() pulls at most one element; for a deferred sequence this starts it once here
            // and again when the caller enumerates the returned value.
            if (!arg.Any())
                throw new ArgumentException(message, argName);
            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string NotNullOrEmpty(string? arg, [CallerArgumentExpression("arg")] string? argName = null)
        {
            if (string.IsNullOrEmpty(arg))
                throw new ArgumentNullException(argName);
            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use NotNull instead")]
        public static void GuidNotNull(Guid? guid, [CallerArgumentExpression("guid")] string? argName = null) => NotNull(guid, "guid");

        /// <summary>
        /// Hands the check to the two-argument class overload below.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T NotNull<T>([NotNull] T arg, string message, [CallerArgumentExpression("arg")] string? argName = null) where T : class
        {
            NotNull(arg, argName);
            return arg; 
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static nint NotNull(nint arg, [CallerArgumentExpression("arg")] string? argName = null, string? message = null)
        {
            // Only the zero pointer fails; any other value, including invalid addresses, is
            // returned.
            if (arg == IntPtr.Zero)
                throw new ArgumentNullException(argName);
            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void NotNull(Guid? guid, [CallerArgumentExpression("guid")] string? argName = null)
        {
            // A missing value throws ArgumentException, while a present Guid.Empty is reported by
            // the next overload as ArgumentNullException.
            if (!guid.HasValue)
                throw new ArgumentException(null, argName);

            NotNull(guid.Value, argName);
        }

        public static void NotNull(Guid guid, [CallerArgumentExpression("guid")] string? argName = null)
        {
            if (guid == Guid.Empty)
                throw new ArgumentNullException(argName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidVersion(Version? version, string argName)
        {
            // Null version throws ArgumentNullException before the zero test.
            Guard.NotNull(version, argName);

            if (version == new Version(0, 0, 0, 0))
            {
                // Thrown without a parameter name.
                throw new ArgumentException("Version is 0");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNull(nint arg, string argName)
        {
            if (Extensions.IsZero(arg))
                throw new ArgumentNullException(argName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [return: NotNull]
        public static object NotNull(object? arg, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // The explicit type argument sends the call to the generic class overload; without it,
            // overload resolution would prefer this non-generic method and call itself.
            NotNull<object>(arg, argName);
            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [return: NotNull]
        public static Guid NotNull<TArgument>(TArgument arg, Expression<Func<TArgument, Guid>> argument, string argName)
        {
            // TArgument is unconstrained, so this goes through the object overload: a value-type
            // argument is boxed and always passes, and a null one is reported under the name
            // "arg".
            NotNull(arg, nameof(arg));

            // The expression tree is compiled into a new delegate on each call before it is run on
            // arg.
            var value = argument.Compile().Invoke(arg);

            // An empty selected GUID is treated as invalid state, so it throws
            // InvalidOperationException rather than an argument exception.
            if (value == Guid.Empty)
                throw new InvalidOperationException();
            return value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNull<TArgument>(TArgument arg, string argName, Expression<Func<TArgument, Guid?>> argument)
        {
            NotNull(arg, nameof(arg));

            var value = argument.Compile().Invoke(arg);

            // Both a missing GUID and Guid.Empty fail.
            if (value == null || value == Guid.Empty)
                throw new InvalidOperationException();
            return;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void NotNull<TArgument, TProperty>(TArgument arg, string argName, Expression<Func<TArgument, TProperty>> argument)
        {
            NotNull(arg, nameof(arg));

            var value = argument.Compile().Invoke(arg);

            // When TProperty is a non-nullable value type this test is never true, so only null
            // references and empty Nullable values fail.
            if (value == null)
                throw new InvalidOperationException();
            return;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T NotNull<T>([NotNull] T? arg, [CallerArgumentExpression("arg")] string? argName = null) where T : class
        {
            // Base of the reference-type checks; the [NotNull] attribute lets the compiler treat
            // arg as non-null after the call.
            if (arg == null)
                throw new ArgumentNullException(argName);
            return arg;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidUri(Uri? uri, UriKind kind, string argName)
        {
            Guard.NotNull(uri, argName);

            // Only Absolute and Relative are checked; RelativeOrAbsolute passes any non-null Uri.
            switch (kind)
            {
                case UriKind.Absolute:
                    if (!uri.IsAbsoluteUri)
                        throw new ArgumentException(argName);
                    break;
                case UriKind.Relative:
                    if (uri.IsAbsoluteUri)
                        throw new ArgumentException(argName);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static int ValidPort(int port, [CallerArgumentExpression("port")] string? expr = null)
        {
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(expr);

            return port;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Uri ValidUri(string? str, string argName) => ValidUri(str, UriKind.RelativeOrAbsolute, argName);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static Uri ValidUri(string? str, UriKind kind, string argName)
        {
            Guard.NotNullOrWhitespace(str, argName, nameof(str));
            // A failed parse throws UriFormatException whose message is the input string itself.
            if (!Uri.TryCreate(str, kind, out var uri))
                throw new UriFormatException(str);
            return uri;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidEmail(string? providerEmail, string argName)
        {
            Guard.NotNullOrWhitespace(providerEmail, argName, nameof(providerEmail));
            try
            {
                // MailAddress parsing is used only for its FormatException; the instance is
                // discarded, and forms it accepts, such as a display name with an address in angle
                // brackets, pass too.
                _ = new System.Net.Mail.MailAddress(providerEmail);
            }
            catch (FormatException ex)
            {
                // The original FormatException is kept as the inner exception.
                throw new ArgumentException("Invalid mail address argument : " + providerEmail, argName, ex);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Guid ValidGuid(Guid id, [CallerArgumentExpression("id")] string? name = null)
        {
            // Guid.Empty counts as missing and is reported as ArgumentNullException.
            if (Guid.Empty == id)
                throw new ArgumentNullException(name);
            return id;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidGuid(string? id, out Guid guid, [CallerArgumentExpression("id")] string? name = null)
        {
            NotNullOrWhitespace(id, name, nameof(id));
            // On failure TryParse leaves guid as Guid.Empty before the throw.
            if (!Guid.TryParse(id, out guid))
                throw new ArgumentException(null, name);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ValidGuid(string id, string name)
        {
            // Parses only to validate; the parsed value is discarded.
            ValidGuid(id, out _, name);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidArrayIndex(int index, int count, string argName) => ValidRange(index, count, argName);
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidRange(string segment, int index, [CallerArgumentExpression("segment")] string? indexArgName = null)
        {
            // Valid indexes run from 0 to Length - 1; for "abc" index 3 throws, and an empty
            // string rejects every index.
            if (index < 0 || index >= segment.Length)
                throw new ArgumentOutOfRangeException(indexArgName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidRange(StringSegment segment, int index, string indexArgName)
        {
            // Same bounds rule as the string overload, applied to the segment's own Length.
            if (index < 0 || index >= segment.Length)
                throw new ArgumentOutOfRangeException(indexArgName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidRange(int index, int count, [CallerArgumentExpression("index")] string? argName = null)
        {
            // With count 0 no index passes; with count 5, indexes 0 to 4 do.
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(argName);
        }

        /// <summary>
        /// Determines whether the specified region is in the bounds array.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="indexArgName">The index arg name.</param>
        /// <param name="length">>The length.</param>
        /// <param name="lengthArgName">The totalCount arg name.</param>
        /// <param name="totalCount"></param>
        /// <param name="allow0Length"><see langword="true"/> to allow a '0' length</param>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// index
        /// or
        /// length
        /// </exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidRange(int index, string indexArgName, int length, string lengthArgName, int totalCount, bool allow0Length = true)
        {
            // A zero length is refused only when allow0Length is false, and is then reported under
            // the index name with 0 as the actual value.
            if (length == 0 && !allow0Length)
                throw new ArgumentOutOfRangeException(indexArgName, 0, null);

            // The region [index, index + length) must end within totalCount: index 2, length 3,
            // total 5 passes, while length 4 gives 6 and throws; the checked sum makes an int
            // overflow throw OverflowException instead.
            if (index < 0 || checked(index + length) > totalCount)
                throw new ArgumentOutOfRangeException(indexArgName, index, null);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidDbIndex(long id, string argName)
        {
            // Database ids must be 1 or more; failures throw IndexOutOfRangeException with the
            // name in the message rather than an argument exception.
            if (id <= 0)
                throw new IndexOutOfRangeException("Argument '" + argName+ "' must be a valid db index");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void PositiveArgument(long arg, bool allow0 = true, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // With allow0 true the range is 0 and up; with false it is 1 and up.
            if (arg < 0 || (!allow0 && arg == 0))
                throw new ArgumentOutOfRangeException(argName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void FileExists(string? arg, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // Null and blank paths throw before the file system is touched.
            NotNullOrWhitespace(arg, argName, nameof(arg));
            // File.Exists also returns false for a directory or a path the process cannot check,
            // so these throw FileNotFoundException too, with argName as the FileName.
            if (!File.Exists(arg))
                throw new FileNotFoundException(null, argName);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDisposable Lock(object sync, TimeSpan timeout) => LockUtils.DoLock(sync, checked((int)timeout.TotalMilliseconds));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDisposable Lock(object sync, int millisecondsTimeout = Timeout.Infinite) => LockUtils.DoLock(sync, millisecondsTimeout);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static IDisposable LockAsync(object sync, int millisecondsTimeout = Timeout.Infinite) => LockUtils.DoLockAsync(sync, millisecondsTimeout);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidEnum<T>(T value, string argName) where T : Enum
        {
            // IsDefined accepts only declared values, so an undeclared combination of flags fails;
            // the value is converted to int for the exception.
            if (!Enum.IsDefined(typeof(T), value!))
                throw new InvalidEnumArgumentException(argName, Convert.ToInt32(value), typeof(T));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void InstanceOf(object? arg, Type type, [CallerArgumentExpression("arg")] string? argName = null)
        {
            // IsInstanceOfType returns false for null, so a null arg fails; the exception carries
            // no parameter name.
            if (!type.IsInstanceOfType(arg))
                throw new System.InvalidCastException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void InstanceOf(object? arg, string argName, Type type, string typeArgName)
        {
            // Same test as the overload above; the name and type-name arguments are not placed in
            // the exception.
            if (!type.IsInstanceOfType(arg))
                throw new System.InvalidCastException();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        internal static IDisposable SyncRoot() => LockUtils.From<object>(syncRoot, -1);

        /// <summary>
        /// One object for the whole process, so every SyncRoot caller contends for the same lock.
        /// </summary>
        private static readonly object syncRoot = new object();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void ValidIpPort(int port, [CallerArgumentExpression("port")] string? argName = null)
        {
            // Accepted range is 1 to 65535, as for ValidPort.
            if (port <= 0 || port > 65535)
            {
                // Thrown without a parameter name or value.
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Safely casts <paramref name="sender"/> to <typeparamref name="T"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sender"></param>
        /// <returns></returns>
        /// <exception cref="InvalidCastException">
        /// </exception>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static T Is<T>(object sender)
        {
            // Null is rejected first with ArgumentNullException, so the type test below only sees
            // instances.
            Guard.NotNull(sender, nameof(sender));

            // For a value-type T the boxed object must hold exactly that type, and the cast below
            // unboxes it.
            if (!(sender is T))
                throw new InvalidCastException();
            return (T)sender;
        }

        /// <summary>
        /// Determines whether the specified instance has been disposed.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <param name="message">An optional message</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void NotDisposed(IDisposableObservable instance, string? message = null) => NotDisposed(instance.IsDisposed, instance, message);

        /// <summary>
        /// Throws when condition is true, using the instance's ToString() as the
        /// ObjectDisposedException's object name.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void NotDisposed(bool condition, object instance, string? message = null)
        {
            if (condition)
                throw new ObjectDisposedException(instance.ToString(), message);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        public static void Defined<T>(T state, [CallerArgumentExpression("state")] string? argName = null)
            where T : Enum
        {
            // Same rule as ValidEnum, but reported as ArgumentOutOfRangeException with the
            // caller's expression as the name.
            if (!Enum.IsDefined(typeof(T), state))
                throw new ArgumentOutOfRangeException(argName);
        }



        /// <summary>
        /// Debug-only assertions; calls are removed from non-DEBUG builds together with the
        /// evaluation of their arguments.
        /// </summary>
        public static class Assert
        {
            [System.Diagnostics.Conditional("DEBUG")]
            public static void AreEqual<T>(T t1, T t2,
                [CallerArgumentExpression("t1")] string? first = null,
                [CallerArgumentExpression("t2")] string? second = null)
            {
                // Uses the type's default equality; fully qualified because the nested Guard.Debug
                // class hides the file's Debug alias inside Guard.
                if (!EqualityComparer<T>.Default.Equals(t1, t2))
                    System.Diagnostics.Debug.Fail($"AreEqual failed <{first}> != <{second}>. <{t1}> != <{t2}> ");
            }


        }

        /// <summary>
        /// Debug-only versions of the Guard checks; each forwards to the matching Guard method, and
        /// the Conditional ones vanish with their arguments outside DEBUG builds.
        /// </summary>
        [DebuggerStepThrough]
        public static class Debug
        {
            [System.Diagnostics.Conditional("DEBUG")]
            public static void NotNull(Guid arg, string argName) => Guard.NotNull(arg, nameof(arg));

            [System.Diagnostics.Conditional("DEBUG")]
            public static void NotNull(nint arg, [CallerArgumentExpression("arg")] string? argName = null) => Guard.NotNull(arg, argName);

            [System.Diagnostics.Conditional("DEBUG")]
            public static void NotNull([NotNull] object? arg, [CallerArgumentExpression("arg")] string? argName = null) => Guard.NotNull(arg, argName);

            [System.Diagnostics.Conditional("DEBUG")]
            public static void NotNullOrWhitespace(string? name, [CallerArgumentExpression("name")] string? argName = null) => Guard.NotNullOrWhitespace(name, argName, nameof(name));

            [System.Diagnostics.Conditional("DEBUG")]
            public static void NotNullOrWhitespace(Microsoft.Extensions.Primitives.StringSegment name, string argName) => Guard.NotNullOrWhitespace(name, argName);

            /// <summary>
            /// Not marked Conditional, so unlike its neighbours this range check runs in release
            /// builds too.
            /// </summary>
            public static void IsInRange(StringSegment name, int index, string argName) => Guard.ValidRange(index, name.Length, argName);

            [System.Diagnostics.Conditional("DEBUG")]
            public static void PositiveArgument(int arg, string argName, bool accept0 = true) => Guard.PositiveArgument(arg, accept0, argName);

            [System.Diagnostics.Conditional("DEBUG")]
            public static void Assert([DoesNotReturnIf(false)] bool predicate, string? message = null)
            {
                // Fails with the AssertTraceListener exception rather than Debug.Assert, so a
                // failure throws instead of only being reported.
                if (!predicate)
                    throw new AssertTraceListener.AssertFailedException(message);
            }

            [System.Diagnostics.Conditional("DEBUG")]
            public static void Argument([DoesNotReturnIf(false)] bool predicate, string message, [CallerArgumentExpression("predicate")] string? argName = null)
            {
                // Same as Assert; the captured predicate text in argName is not used in the
                // exception.
                if (!predicate)
                    throw new AssertTraceListener.AssertFailedException(message);
            }

            [System.Diagnostics.Conditional("DEBUG")]
            public static void Range([DoesNotReturnIf(false)] bool predicate, [CallerArgumentExpression("predicate")] string? argName = null)
            {
                // Uses the predicate's source text as the parameter name of the exception.
                if (!predicate)
                    throw new ArgumentOutOfRangeException(argName);
            }

        }

    }

}
