/*
 * Tests that Guard.Debug checks and AssertTraceListener turn failed debug assertions into
 * exceptions, keeping the messages.
 */
using System.Diagnostics;
using Jalvara.Diagnostics;
using Xunit;

namespace Jalvara.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void GuardDebugAssert_Failure_ThrowsAssertFailedException()
    {
        var e = Assert.Throws<AssertTraceListener.AssertFailedException>(() => Guard.Debug.Assert(false, "broken"));

        Assert.Equal("broken", e.Message);
    }

    [Fact]
    public void GuardDebug_RangeAndInRange_ThrowArgumentOutOfRange()
    {
        int index = 5;
        var e = Assert.Throws<System.ArgumentOutOfRangeException>(() => Guard.Debug.Range(index < 3));
        // ParamName carries the text of the condition, not a parameter name.
        Assert.Equal("index < 3", e.ParamName);
        Assert.Throws<System.ArgumentOutOfRangeException>(() => Guard.Debug.IsInRange("abc", 3, "index"));
    }

    [Fact]
    public void AssertTraceListener_TurnsDebugAssertIntoException()
    {
        var listener = new AssertTraceListener();
        // Inserted first, so it handles the failure before other listeners. It is removed in
        // finally so later tests see the usual listener set.
        Trace.Listeners.Insert(0, listener);
        try
        {
            var e = Assert.Throws<AssertTraceListener.AssertFailedException>(() => Debug.Assert(false, "first", "detail"));
            // The message and the detail are joined by a newline.
            Assert.Equal("first" + System.Environment.NewLine + "detail", e.Message);
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
    }
}
