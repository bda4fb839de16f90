namespace System;

/// <summary>
///     An event handler that exposes an <see cref="ValueEventArgs{T}" />
/// </summary>
/// <typeparam name="T"> The value type. </typeparam>
/// <param name="sender"> The event dispatcher. </param>
/// <param name="e"> Arguments consisting of the required data. </param>
public delegate void ValueEventHandler<T>(object sender, ValueEventArgs<T> e);
