/*
 * Failed Debug or Trace assertions are thrown as AssertFailedException, and all other trace output
 * is discarded.
 */
using System;
using System.Diagnostics;

namespace Jalvara.Diagnostics;

/// <summary>
/// Turns Debug/Trace assertion failures into exceptions.
/// </summary>
public class AssertTraceListener : TraceListener
{
    /// <summary>
    /// Any detail goes on a new line after the message.
    /// </summary>
    public override void Fail(string? message, string? detailMessage)
        => throw new AssertFailedException(detailMessage is null ? message : message + Environment.NewLine + detailMessage);

    public override void Write(string? message) { }

    public override void WriteLine(string? message) { }

    public class AssertFailedException : Exception
    {
        public AssertFailedException(string? message) : base(message) { }
    }
}
